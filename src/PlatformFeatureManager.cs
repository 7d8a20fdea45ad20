namespace SynoLor
{
    /// <summary>
    /// Holds the platform that the calling program detected.
    /// </summary>
    public class PlatformFeatureManager
    {
        private static readonly PlatformFeatureManager instance = new PlatformFeatureManager();

        private PlatformFeatureManager()
        {
        }

        /// <summary>
        /// The one instance of the process.
        /// </summary>
        public static PlatformFeatureManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Platform of this machine; Undefined until the calling program sets it.
        /// </summary>
        public Platform MyPlatform { get; set; }

        /// <summary>
        /// Gets a value indicating whether the platform is the tablet test platform.
        /// </summary>
        /// <returns>True on the tablet test platform.</returns>
        public bool TabletTesting()
        {
            return this.MyPlatform == Platform.TabletTest;
        }
    }
}
