namespace Calsatec.Windows.Settings
{
    /// <summary>
    /// Defines an object that loads and saves its own settings.
    /// </summary>
    public interface IPersistSettings
    {
        /// <summary>
        /// loads the settings, returns true on success
        /// </summary>
        bool LoadSettings();

        /// <summary>
        /// saves the settings, returns true on success
        /// </summary>
        bool SaveSettings();
    }
}
