namespace SynoLor
{
    /// <summary>
    /// Control mode the firmware was provisioned in.
    /// </summary>
    public enum ProvisioningMode
    {
        None,
        ClientControlMode,
        AdminControlMode
    }
}
