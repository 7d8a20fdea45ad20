namespace Intel.SBA.Utils
{
    /// <summary>
    /// Messages logged for the support team.
    /// </summary>
    public static class SupportInfo
    {
        public const string FwProvisionSuccess = "The firmware was provisioned";
        public const string FwUnProvisionSuccess = "The firmware was unprovisioned";
        public const string FWUnProvisionFails = "The firmware failed to unprovision";
    }
}
