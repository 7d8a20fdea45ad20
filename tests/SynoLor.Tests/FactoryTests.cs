/*
 * Checks which manager SbaFwManagerFactory.Instance returns for each platform. The managers are
 * told apart by behaviour: the power package each reports, whether it accepts a machine another
 * would refuse, or the exception thrown when none fits. Each test sets PlatformFeatureManager's
 * platform before Instance is first read, relying on the base constructor clearing the cached
 * instance.
 */
using System;

using Stubs;
using Xunit;

namespace SynoLor.Tests
{
    /// <summary>
    /// Tests for the factory's choice of manager for the platform.
    /// </summary>
    public class FactoryTests : FirmwareTest
    {
        /// <summary>
        /// Fails the test unless GetPowerPackage succeeds, so the returned package alone tells
        /// which manager answered.
        /// </summary>
        private static PowerPackage PowerPackageOf(ISbaFwManager manager)
        {
            PowerPackage powerPackage;
            Assert.Equal(Status.Success, manager.GetPowerPackage(Sba, out powerPackage));
            return powerPackage;
        }

        [Fact]
        public void SbtGivesTheManagerOfACheckedMachine()
        {
            // On the default device with the Sbt platform, IsSbaMachine succeeds and reports true.
            bool isSbaMachine;
            Assert.Equal(Status.Success, SbaFwManagerFactory.Instance.IsSbaMachine(out isSbaMachine));
            Assert.True(isSbaMachine);
        }

        [Fact]
        public void UnSupportedPlatformGivesTheStubbedManager()
        {
            PlatformFeatureManager.Instance.MyPlatform = Platform.UnSupportedPlatform;
            // Reporting Sx sets the stubbed manager apart from the others.
            Assert.Equal(PowerPackage.Sx, PowerPackageOf(SbaFwManagerFactory.Instance));
        }

        [Fact]
        public void TabletTestGivesTheDevManager()
        {
            // The dev manager takes a machine that the Sbt manager refuses.
            StandIn.SetMeFact("Brand", 0);
            PlatformFeatureManager.Instance.MyPlatform = Platform.TabletTest;
            bool isSbaMachine;
            bool isVProMachine;
            ISbaFwManager manager = SbaFwManagerFactory.Instance;
            // The statuses are not checked; only the two flags matter here.
            manager.IsSbaMachine(out isSbaMachine);
            manager.IsVProMachine(out isVProMachine);
            Assert.True(isSbaMachine);
            Assert.True(isVProMachine);
        }

        [Fact]
        public void CloverTrailNeedsACloverTrailCpu()
        {
            PlatformFeatureManager.Instance.MyPlatform = Platform.CloverTrail;
            // Without a matching processor, reading Instance throws instead of returning a
            // manager.
            var refused = Assert.Throws<InvalidOperationException>(() => SbaFwManagerFactory.Instance);
            Assert.Equal("Platform is not compliant", refused.Message);

            // Signature model 5, family 6, extended model 3.
            StandIn.SetProcessor("Intel(R) Atom(TM) CPU Z2760 @ 1.80GHz", "BFEBFBFF00030651");
            // After the processor is set, reading Instance again succeeds and the manager reports
            // S0ix.
            Assert.Equal(PowerPackage.S0ix, PowerPackageOf(SbaFwManagerFactory.Instance));
        }

        [Fact]
        public void UndefinedPlatformThrows()
        {
            PlatformFeatureManager.Instance.MyPlatform = Platform.Undefined;
            // An undefined platform throws with its own message, unlike the CloverTrail refusal.
            var refused = Assert.Throws<InvalidOperationException>(() => SbaFwManagerFactory.Instance);
            Assert.Equal("Platform is undefined", refused.Message);
        }
    }
}
