/*
 * Builds the add-in folder that the tests share. It writes an 8 by 8 PNG, then compiles every .cs
 * file under AddIns beside the test binaries into a DLL of the same name. Each DLL references the
 * two Calsatec assemblies and embeds the PNG. The PNG is then deleted, so only assemblies stay in
 * the folder, and Dispose removes the folder with everything in it.
 */
using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.CSharp;

namespace Krento.Tests
{
    /// <summary>
    /// Compiles each source under AddIns/ into an assembly of its own in one add-in folder.
    /// </summary>
    public sealed class AddInFixture : IDisposable
    {
        public string Folder { get; private set; }

        public AddInFixture()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // A new GUID in the name keeps this folder apart from those of other or earlier runs.
            Folder = Path.Combine(Path.GetTempPath(), "addins-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string logo = Path.Combine(Folder, "logo.png");
            using (Bitmap bitmap = new Bitmap(8, 8))
                bitmap.Save(logo, ImageFormat.Png);
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                foreach (string source in Directory.GetFiles(Path.Combine(baseDir, "AddIns"), "*.cs"))
                {
                    CompilerParameters options = new CompilerParameters(new[] { "System.dll", "System.Drawing.dll",
                        Path.Combine(baseDir, "Calsatec.AddIn.dll"), Path.Combine(baseDir, "Calsatec.Windows.dll") },
                        Path.Combine(Folder, Path.GetFileNameWithoutExtension(source) + ".dll"));
                    options.EmbeddedResources.Add(logo);
                    CompilerResults results = provider.CompileAssemblyFromFile(options, source);
                    // The first compile error aborts the fixture, so the class fails with that
                    // message instead of running against a partial folder.
                    if (results.Errors.HasErrors)
                        throw new InvalidOperationException(source + ": " + results.Errors[0]);
                }
            }
            File.Delete(logo);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
