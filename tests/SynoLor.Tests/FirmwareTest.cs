using System.Reflection;

using Intel.Manageability;
using Intel.SBA.Utils;
using Stubs;
using Xunit;

// The factory, the platform and the stand-in device are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynoLor.Tests
{
    /// <summary>
    /// Each test starts on the default stand-in device, with no manager built and the platform Sbt.
    /// </summary>
    public abstract class FirmwareTest
    {
        protected const string AdminPassword = "Adm1n!Pass";

        protected static readonly Credentials Admin = Cred("admin", AdminPassword);

        protected static readonly Credentials Sba = Cred("sba", "Sb@User42");

        protected FirmwareTest()
        {
            StandIn.Reset();
            ResetFactory();
            PlatformFeatureManager.Instance.MyPlatform = Platform.Sbt;
        }

        protected static void ResetFactory()
        {
            typeof(SbaFwManagerFactory).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        protected static Credentials Cred(string user, string password)
        {
            return new Credentials(user, SecurityUtils.ConvertToSecureString(password));
        }

        /// <summary>
        /// The manager for the platform, after an Enroll with the admin and SBA accounts.
        /// </summary>
        protected static ISbaFwManager Enrolled()
        {
            ISbaFwManager manager = SbaFwManagerFactory.Instance;
            Assert.Equal(Status.Success, manager.Enroll(Admin, Sba));
            return manager;
        }

        /// <summary>
        /// Logs in to the stand-in firmware, as the library does.
        /// </summary>
        protected static IAMTInstance LogIn(Credentials cred)
        {
            return AMTInstanceFactory.CreateEX(new ConnectionInfoEX("localhost", cred.User, cred.Password, false, string.Empty, ConnectionInfoEX.AuthMethod.Digest));
        }
    }
}
