namespace Krento
{
    /// <summary>
    /// Settings of the program, set by its start.
    /// </summary>
    internal static class GlobalSettings
    {
        private static string serverRoot = string.Empty;

        /// <summary>
        /// The folder that the embedded server serves; empty for the default.
        /// </summary>
        public static string ServerRoot
        {
            get { return serverRoot; }
            set { serverRoot = value; }
        }
    }
}
