/*
 * Defines a test add-in whose Startup always throws an InvalidOperationException, while
 * ConfigurationBlock still hands out a settings object with an integer Count.
 */
using System;
using Calsatec.AddIn;

[assembly: AddInAssembly("FailingAddIn")]

public class FailingSettings
{
    private int count;

    public int Count { get { return count; } set { count = value; } }
}

[AddIn("Failing")]
public class FailingAddIn : CustomAddIn
{
    private FailingSettings settings = new FailingSettings();

    protected override object ConfigurationBlock() { return settings; }

    public override bool Startup() { throw new InvalidOperationException("cannot start"); }

    public override void Shutdown() { }
}
