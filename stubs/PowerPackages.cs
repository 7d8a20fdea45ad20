// Stand-in for Intel.Manageability.PowerPackages: the power package of the in-memory firmware
// (Manageability.cs), the power states in which it stays reachable and its inactivity timeout.
using System;

namespace Intel.Manageability.PowerPackages
{
    public enum SupportedGetPowerPackages
    {
        S0,
        Sx
    }

    public enum SupportedSetPowerPackage
    {
        S0,
        Sx
    }

    public class LegacyPowerPackageDetails
    {
        internal LegacyPowerPackageDetails(uint inactivityTimeout, SupportedGetPowerPackages powerPackage)
        {
            this.InactivityTimeout = inactivityTimeout;
            this.PowerPackage = powerPackage;
        }

        public uint InactivityTimeout { get; private set; }

        public SupportedGetPowerPackages PowerPackage { get; private set; }
    }

    public class PowerPackageDetails
    {
        public PowerPackageDetails(uint inactivityTimeout, SupportedSetPowerPackage powerPackage)
        {
            this.InactivityTimeout = inactivityTimeout;
            this.PowerPackage = powerPackage;
        }

        internal uint InactivityTimeout { get; private set; }

        internal SupportedSetPowerPackage PowerPackage { get; private set; }
    }

    public class PowerPackagesFeature
    {
        private readonly ConnectionInfoEX connection;

        internal PowerPackagesFeature(ConnectionInfoEX connection)
        {
            this.connection = connection;
        }

        public LegacyPowerPackageDetails GetPowerPackage()
        {
            return Firmware.Run(this.connection, () => new LegacyPowerPackageDetails(Firmware.InactivityTimeout, Firmware.PowerPackage));
        }

        public void SetPowerPackage(PowerPackageDetails details)
        {
            Firmware.Run(this.connection, () =>
            {
                Firmware.InactivityTimeout = details.InactivityTimeout;
                Firmware.PowerPackage = (SupportedGetPowerPackages)Enum.Parse(typeof(SupportedGetPowerPackages), details.PowerPackage.ToString());
            });
        }
    }
}
