/*
 * xUnit tests of AddInController against the add-ins that AddInFixture compiles once for the whole
 * class. xUnit builds a new instance for each test, so each test gets its own temporary folder for
 * settings.ini and store.xml, and a fresh controller. The tests cover finding add-ins, installing,
 * activating, settings written at shutdown, and saving and loading the store. Dispose shuts down
 * whatever the test left running before the folder is removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Calsatec.AddIn;
using Xunit;

namespace Krento.Tests
{
    public sealed class AddInControllerTests : IClassFixture<AddInFixture>, IDisposable
    {
        private readonly AddInFixture addIns;
        private readonly TempFolder temp = new TempFolder();
        private readonly AddInController controller;

        public AddInControllerTests(AddInFixture addIns)
        {
            this.addIns = addIns;
            controller = NewController();
        }

        /// <summary>
        /// Called again by the store test to get a second controller that reads the same store and
        /// settings files as the first.
        /// </summary>
        private AddInController NewController()
        {
            AddInController result = new AddInController();
            result.AddInRootFolder = addIns.Folder;
            result.ConfigurationFileName = temp.File("settings.ini");
            result.StoreFileName = temp.File("store.xml");
            return result;
        }

        public void Dispose()
        {
            // Shutdown comes first so that settings written at shutdown are saved while the folder
            // still exists.
            controller.ShutdownAll();
            temp.Dispose();
        }

        private AddInMetadata Find(string name)
        {
            // Finding a name zero or several times throws, and so does a null result, so the test
            // fails either way.
            return controller.FindAvailableAddIns().Single(meta => meta.AddInName == name);
        }

        private string Settings()
        {
            return File.ReadAllText(temp.File("settings.ini"));
        }

        [Fact]
        public void FindReadsTheAttributesOfVisibleAddInsOnly()
        {
            AddInMetadata[] found = controller.FindAvailableAddIns();

            // Sorting makes the check independent of discovery order. PlainLibrary.dll lies in the
            // same folder but is expected to be left out.
            Assert.Equal(new[] { "Failing", "Logo", "Sample" }, found.Select(meta => meta.AddInName).OrderBy(name => name));
            AddInMetadata sample = found.Single(meta => meta.AddInName == "Sample");
            Assert.Equal("A sample add-in", sample.Description);
            Assert.Equal("2.1.0.0", sample.Version);
            Assert.Equal("Tests", sample.Publisher);
            Assert.Equal("SampleAddIn.dll", sample.AssemblyName);
            Assert.Equal("SampleAddIn", sample.ClassName);
            Assert.Equal(32, sample.Logo.Width);
            AddInMetadata logo = found.Single(meta => meta.AddInName == "Logo");
            Assert.Equal("1.0.0.0", logo.Version);
            Assert.Equal("Unknown", logo.Publisher);
            // The width of 8 matches the 8 by 8 bitmap that the fixture embeds in every assembly.
            Assert.Equal(8, logo.Logo.Width);
            // the search runs in a domain of its own, which takes the add-in assemblies with it
            Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name == "SampleAddIn");
        }

        [Fact]
        public void FindGivesNullForAMissingFolderAndAFolderWithoutAddIns()
        {
            controller.AddInRootFolder = temp.File("missing");
            Assert.Null(controller.FindAvailableAddIns());
            // A folder holding only an assembly without add-ins is expected to give null, not an
            // empty array, just like a missing folder.
            File.Copy(Path.Combine(addIns.Folder, "PlainLibrary.dll"), temp.File("PlainLibrary.dll"));
            controller.AddInRootFolder = temp.Path;
            Assert.Null(controller.FindAvailableAddIns());
        }

        [Fact]
        public void InstallListAndUninstall()
        {
            controller.InstallAllAvailable();
            // Installing a second time must not add duplicates: three add-ins give a count of 3.
            controller.InstallAllAvailable();
            Assert.Equal(3, controller.Count);
            // An index past the end is expected to give null rather than throw.
            Assert.Null(controller[3]);
            AddInMetadata sample = Find("Sample");
            Assert.True(controller.IsInstalled(sample));
            Assert.False(controller.InstallAddIn(sample));

            // The list order is not fixed, so the index of Sample is looked up before its
            // description is changed.
            controller[Enumerable.Range(0, 3).Single(i => controller[i].AddInName == "Sample")].Description = "changed";
            // RefreshMetadata is expected to read the description back from the assembly, undoing
            // the change.
            controller.RefreshMetadata();
            Assert.Contains(Enumerable.Range(0, 3), i => controller[i].Description == "A sample add-in");

            // an equal-named metadata, not the installed object itself
            Assert.True(controller.UninstallAddIn(sample.Clone()));
            Assert.False(controller.IsInstalled(sample));
            Assert.Equal(2, controller.Count);
        }

        [Fact]
        public void ActivateRestartAndShutdown()
        {
            AddInMetadata sample = Find("Sample");
            // Activating an add-in that was never installed is expected to install it as well, as
            // the IsInstalled check shows.
            Assert.True(controller.Activate(sample));
            Assert.True(controller.IsRunning(sample));
            Assert.True(controller.IsInstalled(sample));
            Assert.True(controller.RestartAddIn(sample));
            Assert.True(controller.IsRunning(sample));
            Assert.True(controller.Shutdown(sample));
            Assert.False(controller.IsRunning(sample));
            Assert.True(controller.Activate(sample));
            Assert.True(controller.Shutdown(sample));
            // three runs, each ended by Shutdown, which the add-in counts in its settings
            Assert.Contains("Count=3", Settings());
        }

        [Fact]
        public void ActivateAllAndShutdownAll()
        {
            controller.InstallAllAvailable();
            controller.ActivateAll();
            Assert.True(controller.IsRunning(Find("Sample")));
            Assert.True(controller.IsRunning(Find("Logo")));
            // Failing is expected to stay stopped while ActivateAll still starts the others.
            Assert.False(controller.IsRunning(Find("Failing")));
            controller.ShutdownAll();
            Assert.False(controller.IsRunning(Find("Sample")));
            // Sample ran once, so its count is 1.
            Assert.Contains("Count=1", Settings());
        }

        [Fact]
        public void ActivateWithShadowCopy()
        {
            // the add-in domain's base is the current folder, its cache under TEMP
            string current = Environment.CurrentDirectory;
            string tempVariable = Environment.GetEnvironmentVariable("TEMP");
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // TEMP points into the test's own folder, so the shadow copy cache is removed together
            // with it.
            Environment.SetEnvironmentVariable("TEMP", temp.Path);
            try
            {
                controller.UseShadowCopy = true;
                AddInMetadata sample = Find("Sample");
                Assert.True(controller.Activate(sample));
                Assert.True(controller.Shutdown(sample));
                Assert.Contains("Count=1", Settings());
            }
            finally
            {
                Environment.CurrentDirectory = current;
                Environment.SetEnvironmentVariable("TEMP", tempVariable);
            }
        }

        [Fact]
        public void AnAddInThatFailsToStartOrIsMissingDoesNotRun()
        {
            AddInMetadata failing = Find("Failing");
            // Failing's start is expected to fail, so Activate returns false and the add-in is not
            // left running.
            Assert.False(controller.Activate(failing));
            Assert.False(controller.IsRunning(failing));

            AddInMetadata missing = Find("Sample");
            missing.AddInName = "Missing";
            // The copy now names an assembly that is not in the add-in folder, so activation is
            // expected to fail.
            missing.AssemblyName = "Missing.dll";
            Assert.False(controller.Activate(missing));
        }

        [Fact]
        public void UninstallShutsARunningAddInDown()
        {
            AddInMetadata sample = Find("Sample");
            controller.Activate(sample);
            // Uninstalling a running add-in is expected to shut it down first, which is why its
            // count of 1 is in the settings.
            Assert.True(controller.UninstallAddIn(sample));
            Assert.Equal(0, controller.Count);
            Assert.Contains("Count=1", Settings());
            // the engine's domain unloads on a thread of its own: ask until it is surely gone
            for (int i = 0; i < 20; i++)
            {
                // The test asserts false on every pass, about one second in all, so a report of
                // running at any moment after uninstall fails it.
                Assert.False(controller.IsRunning(sample));
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void SettingsAreLoadedOnActivationAndSavedOnShutdown()
        {
            // This section must survive the add-in's own writes, as the last assertion checks.
            File.WriteAllText(temp.File("settings.ini"), "[Other]\r\nKey=Value\r\n");
            AddInMetadata sample = Find("Sample");
            controller.Activate(sample);
            controller.Shutdown(sample);
            Assert.Contains("Count=1", Settings());
            // Each run is expected to add one '+' to Text, so two runs give "first++".
            Assert.Contains("Text=first+", Settings());

            controller.Activate(sample);
            controller.Shutdown(sample);
            Assert.Contains("Count=2", Settings());
            Assert.Contains("Text=first++", Settings());
            // Removing carriage returns lets the check pass whichever line ending the file was
            // written with.
            Assert.Contains("[Other]\nKey=Value", Settings().Replace("\r", ""));
        }

        [Fact]
        public void StoreSavesLoadsAndReloads()
        {
            controller.InstallAllAvailable();
            controller.SaveToStore();
            // a save that fails to serialize leaves the store saved before
            controller[0].Logo.Dispose();
            // This second save is expected to keep the first one, so the loaded controller still
            // sees three add-ins.
            controller.SaveToStore();

            AddInController loaded = NewController();
            loaded.LoadFromStore();
            Assert.Equal(3, loaded.Count);
            AddInMetadata logo = Enumerable.Range(0, 3).Select(i => loaded[i]).Single(meta => meta.AddInName == "Logo");
            // The logo image is expected to survive the trip through the store with its width of
            // 8.
            Assert.Equal(8, logo.Logo.Width);
            Assert.Equal("LogoAddIn.dll", logo.AssemblyName);

            // Passing true is expected to start the add-ins as well. Dispose only shuts down the
            // first controller, so this one is shut down in the finally block.
            loaded.ReloadFromStore(true);
            try
            {
                Assert.Equal(3, loaded.Count);
                Assert.True(loaded.IsRunning(logo));
            }
            finally
            {
                loaded.ShutdownAll();
            }
        }
    }
}
