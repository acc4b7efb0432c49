/*
 * An example add-in whose settings block holds a greeting and a run count. When started it prints
 * the greeting, its domain's name and the number of this run, and when shut down it adds one to
 * the count.
 */
using System;
using Calsatec.AddIn;
using Calsatec.Windows.Settings;

[assembly: AddInAssembly("HelloAddIn.HelloAddIn")]

namespace HelloAddIn
{
    [SettingsClass]
    public class HelloSettings
    {
        private string greeting = "Hello";
        private int runs;

        public string Greeting { get { return greeting; } set { greeting = value; } }
        public int Runs { get { return runs; } set { runs = value; } }
    }

    /// <summary>
    /// Greets when it starts and counts its runs in its settings.
    /// </summary>
    [AddIn("Hello", "Greets and counts its runs", "1.0.0.0", "Example")]
    public class HelloAddIn : CustomAddIn
    {
        private HelloSettings settings = new HelloSettings();

        protected override object ConfigurationBlock() { return settings; }

        public override bool Startup()
        {
            // Runs still holds the count of earlier runs, so the first run prints 1.
            Console.WriteLine("{0} from {1}, run {2}", settings.Greeting, AppDomain.CurrentDomain.FriendlyName, settings.Runs + 1);
            return true;
        }

        public override void Shutdown()
        {
            settings.Runs++;
        }
    }
}
