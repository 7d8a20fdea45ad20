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
        // The shortest and the longest strong passwords: 8 and 32 characters.
        protected static readonly Credentials Admin = Cred("admin", "Adm1n!Pw");

        protected static readonly Credentials Sba = Cred("sba", "Sb@User42-with-thirty-two-chars!");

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
