/*
 * Defines a test add-in that is hidden through AddInVisibility(false), starts successfully and has
 * no configuration block.
 */
using Calsatec.AddIn;

[assembly: AddInAssembly("HiddenAddIn")]

[AddIn("Hidden"), AddInVisibility(false)]
public class HiddenAddIn : CustomAddIn
{
    protected override object ConfigurationBlock() { return null; }

    public override bool Startup() { return true; }

    public override void Shutdown() { }
}
