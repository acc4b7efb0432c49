using Calsatec.AddIn;

[assembly: AddInAssembly("LogoAddIn")]

/// <summary>
/// Carries its own logo, logo.png, embedded by the test fixture; its attribute gives no version
/// or publisher.
/// </summary>
[AddIn("Logo"), AddInLogo(typeof(LogoAddIn), "logo.png")]
public class LogoAddIn : CustomAddIn
{
    protected override object ConfigurationBlock() { return null; }

    public override bool Startup() { return true; }

    public override void Shutdown() { }
}
