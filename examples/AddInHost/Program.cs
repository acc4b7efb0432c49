using System;
using System.IO;
using Calsatec.AddIn;

namespace AddInHost
{
    /// <summary>
    /// Usage: AddInHost.exe addInFolder. Finds the add-ins there, installs and activates them,
    /// saves the store and shuts them down; the settings and the store lie beside the exe.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            AddInController controller = new AddInController();
            controller.AddInRootFolder = Path.GetFullPath(args[0]);
            controller.ConfigurationFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini");
            controller.StoreFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "store.xml");

            AddInMetadata[] found = controller.FindAvailableAddIns() ?? new AddInMetadata[0];
            foreach (AddInMetadata meta in found)
                Console.WriteLine("Found {0} {1} by {2}: {3}", meta.AddInName, meta.Version, meta.Publisher, meta.Description);
            controller.InstallAllAvailable();
            for (int i = 0; i < controller.Count; i++)
                Console.WriteLine("Activated {0}: {1}", controller[i].AddInName, controller.Activate(controller[i]));
            controller.SaveToStore();
            Console.WriteLine("Saved the store to {0}", controller.StoreFileName);
            controller.ShutdownAll();
            Console.WriteLine("Shut down; the settings are in {0}", controller.ConfigurationFileName);
        }
    }
}
