using System;
using System.IO;

namespace Krento.Tests
{
    /// <summary>
    /// A new folder under the temporary path, deleted with its content on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; private set; }

        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "krento-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
