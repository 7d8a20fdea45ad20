namespace SynoLor
{
    /// <summary>
    /// Power states in which the firmware stays reachable.
    /// </summary>
    public enum PowerPackage
    {
        S0,
        Sx,
        S0ix
    }
}
