using Calsatec.AddIn;
using Calsatec.Windows.Settings;

[assembly: AddInAssembly("SampleAddIn")]

[SettingsClass]
public class SampleSettings
{
    private string text = "first";
    private int count;

    public string Text { get { return text; } set { text = value; } }
    public int Count { get { return count; } set { count = value; } }
}

/// <summary>
/// Counts its runs in its settings: each Shutdown adds one to Count and a "+" to Text.
/// </summary>
[AddIn("Sample", "A sample add-in", "2.1.0.0", "Tests")]
public class SampleAddIn : CustomAddIn
{
    private SampleSettings settings = new SampleSettings();

    protected override object ConfigurationBlock() { return settings; }

    public override bool Startup() { return true; }

    public override void Shutdown()
    {
        settings.Count++;
        settings.Text += "+";
    }
}
