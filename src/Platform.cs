namespace SynoLor
{
    /// <summary>
    /// Platform the program runs on; it decides which firmware manager the factory hands out.
    /// </summary>
    public enum Platform
    {
        Undefined,
        Sbt,
        CloverTrail,
        UnSupportedPlatform,
        TabletTest
    }
}
