/*
 * Checks the firmware state before and after Enroll, what Enroll sets up on the device, which
 * passwords and missing services make it fail, and how UnConfigure undoes it. Tests get the
 * manager from SbaFwManagerFactory, enroll through Enrolled, then inspect the device through an
 * admin login or StandIn hooks.
 */
using System;
using System.Linq;

using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.PowerPackages;
using Stubs;
using Xunit;
using AclRealm = Intel.Manageability.ACL.Realm;

namespace SynoLor.Tests
{
    /// <summary>
    /// Tests for the firmware state, Enroll and UnConfigure.
    /// </summary>
    public class EnrollTests : FirmwareTest
    {
        /// <summary>
        /// On the default device, the firmware reports unconfigured with mode None before Enroll,
        /// and configured in ClientControlMode after it.
        /// </summary>
        [Fact]
        public void FirmwareStateFollowsEnroll()
        {
            ISbaFwManager manager = SbaFwManagerFactory.Instance;
            bool isFwConfigured;
            ProvisioningMode mode;
            Assert.Equal(Status.Success, manager.IsFwConfigured(out isFwConfigured));
            Assert.Equal(Status.Success, manager.GetProvisioningMode(out mode));
            Assert.False(isFwConfigured);
            Assert.Equal(ProvisioningMode.None, mode);

            Enrolled();
            Assert.Equal(Status.Success, manager.IsFwConfigured(out isFwConfigured));
            Assert.Equal(Status.Success, manager.GetProvisioningMode(out mode));
            Assert.True(isFwConfigured);
            Assert.Equal(ProvisioningMode.ClientControlMode, mode);

            // Zero-initialised because they are passed by ref.
            uint major = 0, minor = 0, hotfix = 0, build = 0;
            Assert.Equal(Status.Success, manager.GetHeciVersion(ref major, ref minor, ref hotfix, ref build));
            // The HECI version is compared with the values the default StandIn device reports.
            Assert.Equal(new uint[] { 9, 0, 2, 1345 }, new[] { major, minor, hotfix, build });
        }

        /// <summary>
        /// After Enroll, the power package stays at S0, the SBA digest user holds these seven
        /// realms, the network is already disabled and the firmware clock is set to the current UTC
        /// time.
        /// </summary>
        [Fact]
        public void EnrollSetsUpTheFirmware()
        {
            ISbaFwManager manager = Enrolled();

            IAMTInstance admin = LogIn(Admin);
            LegacyPowerPackageDetails powerPackage = admin.PowerPackages.GetPowerPackage();
            Assert.Equal(SupportedGetPowerPackages.S0, powerPackage.PowerPackage);
            // The stand-in device's inactivity timeout before Enroll.
            Assert.Equal(30u, powerPackage.InactivityTimeout);
            // Assert.Equal compares sequences element by element, so the realms must come back in
            // exactly this order.
            Assert.Equal(
                new[] { AclRealm.Ii, AclRealm.Ren, AclRealm.Ha, AclRealm.AgentPresence, AclRealm.Event, AclRealm.Sh, AclRealm.Alarm },
                admin.Config.ACL.GetDigestUser(Sba.User).Realms);
            // DisableNetwork throws AlreadyDisabled, which shows Enroll already disabled the
            // network.
            var disabled = Assert.Throws<NetworkAdminManageabilityException>(() => admin.Config.NetworkAdmin.DisableNetwork());
            Assert.Equal(NetworkAdminFailures.AlreadyDisabled, disabled.Failure);
            // The one-minute window allows for the time between Enroll and this check.
            Assert.InRange(StandIn.FirmwareClock.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

            Assert.Equal(Status.MachineIsAlreadyConfigured, manager.Enroll(Admin, Sba));
        }

        /// <summary>
        /// Each case breaks one rule the two fixture passwords keep: length from 8 to 32, a digit,
        /// an upper-case and a lower-case letter, a symbol, and no colon, double quote or comma.
        /// For example, "Sh0rt!p" has 7 characters and the last case has 33.
        /// </summary>
        [Theory]
        [InlineData("Sh0rt!p")]
        [InlineData("NoDigit!pass")]
        [InlineData("n0upper!pass")]
        [InlineData("N0LOWER!PASS")]
        [InlineData("N0symbolpass")]
        [InlineData("N0:colon!pass")]
        [InlineData("Quote\"d!pass1")]
        [InlineData("C0mma,pass!")]
        [InlineData("Far!too!long!password!0123456789X")]
        public void EnrollRefusesAWeakPassword(string password)
        {
            // The same weak password is refused whether it is given for the SBA account or for the
            // admin account.
            Assert.Equal(Status.WsManInvalidInput, SbaFwManagerFactory.Instance.Enroll(Admin, Cred("sba", password)));
            Assert.Equal(Status.WsManInvalidInput, SbaFwManagerFactory.Instance.Enroll(Cred("admin", password), Sba));
        }

        [Fact]
        public void EnrollNeedsLms()
        {
            ISbaFwManager manager = SbaFwManagerFactory.Instance;
            // With the LMS service removed, Enroll fails with WsManManageabilityError.
            StandIn.UninstallService("LMS");
            Assert.Equal(Status.WsManManageabilityError, manager.Enroll(Admin, Sba));
        }

        [Fact]
        public void UnConfigureUnprovisionsTheFirmware()
        {
            ISbaFwManager manager = Enrolled();
            Assert.Equal(Status.Success, manager.UnConfigure());

            bool isFwConfigured;
            Assert.Equal(Status.Success, manager.IsFwConfigured(out isFwConfigured));
            Assert.False(isFwConfigured);
            // After UnConfigure, the SBA digest login is refused with HTTP status 401.
            var refused = Assert.Throws<ManageabilityException>(() => LogIn(Sba));
            Assert.Contains("HTTP status 401", refused.Message);

            // A second UnConfigure reports MachineIsAlreadyUnconfigured instead of succeeding
            // again.
            Assert.Equal(Status.MachineIsAlreadyUnconfigured, manager.UnConfigure());
        }
    }
}
