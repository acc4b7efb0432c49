namespace Calsatec.AddIn
{
    /// <summary>
    /// Defines the host of the addin, passed to addin
    /// </summary>
    public interface ICalsatecHostEngine
    {
        /// <summary>
        /// loads the settings of the given addin into the configuration block
        /// </summary>
        bool LoadSettings(string addInName, object configurationBlock);

        /// <summary>
        /// saves the settings of the given addin from the configuration block
        /// </summary>
        bool SaveSettings(string addInName, object configurationBlock);
    }
}
