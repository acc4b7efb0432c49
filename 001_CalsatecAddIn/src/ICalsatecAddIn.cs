namespace Calsatec.AddIn
{
    /// <summary>
    /// Defines the addin interface
    /// </summary>
    public interface ICalsatecAddIn
    {
        /// <summary>
        /// gets or sets the host engine
        /// </summary>
        Calsatec.AddIn.ICalsatecHostEngine HostEngine
        {
            // The host assigns this so the add-in can load and save its settings through
            // ICalsatecHostEngine.
            get;
            set;
        }

        /// <summary>
        /// called to do some initialization
        /// </summary>
        bool InitializeAddIn();

        /// <summary>
        /// called to do some finalization
        /// </summary>
        bool FinalizeAddIn();

        /// <summary>
        /// gets the addin name
        /// </summary>
        string AddInName
        {
            // AddInController matches add-ins by name with InternalHelper.SameText, so each add-in
            // should report a distinct name.
            get;
        }

        /// <summary>
        /// called to startup the addin after activation
        /// </summary>
        bool Startup();
    }
}
