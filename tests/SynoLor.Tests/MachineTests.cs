/*
 * Checks IsVProMachine and IsSbaMachine against ME and processor facts changed through StandIn,
 * and the refusal thrown when the factory checks an old ME. In two of the tests the facts change
 * after the manager is built, yet the results follow them. So the checks read the device each time
 * they are called.
 */
using System;

using Stubs;
using Xunit;

namespace SynoLor.Tests
{
    /// <summary>
    /// Tests for the machine checks.
    /// </summary>
    public class MachineTests : FirmwareTest
    {
        [Fact]
        public void TheDefaultDeviceIsVPro()
        {
            // That it is an SBA machine, the factory's Sbt test shows.
            bool isVProMachine;
            Assert.Equal(Status.Success, SbaFwManagerFactory.Instance.IsVProMachine(out isVProMachine));
            Assert.True(isVProMachine);
        }

        [Fact]
        public void AnMeBefore8IsRefusedWithSuccess()
        {
            // The factory checks the machine and throws the status of the refusal.
            StandIn.SetMeFact("MajorCoreVersion", 7);
            var refused = Assert.Throws<InvalidOperationException>(() => SbaFwManagerFactory.Instance);
            // The message is the status name, here "Success", not a description of why the machine
            // was refused.
            Assert.Equal("Success", refused.Message);
        }

        [Fact]
        public void AnMeWithoutBrandIsNotVPro()
        {
            ISbaFwManager manager = SbaFwManagerFactory.Instance;
            StandIn.SetMeFact("Brand", 0);
            bool isVProMachine;
            Assert.Equal(Status.Success, manager.IsVProMachine(out isVProMachine));
            // With Brand set to 0, the call still returns Success, but the flag is false.
            Assert.False(isVProMachine);
        }

        /// <summary>
        /// For this Celeron processor, CpuBrand decides the result: 3 is refused and 1 is accepted,
        /// on the same manager.
        /// </summary>
        [Fact]
        public void ACpuBelowI3NeedsTheCoreOrVProBrand()
        {
            ISbaFwManager manager = SbaFwManagerFactory.Instance;
            StandIn.SetProcessor("Intel(R) Celeron(R) CPU G540 @ 2.50GHz", "BFEBFBFF000206A7");
            StandIn.SetMeFact("CpuBrand", 3);
            bool isSbaMachine;
            Assert.Equal(Status.Success, manager.IsSbaMachine(out isSbaMachine));
            Assert.False(isSbaMachine);

            StandIn.SetMeFact("CpuBrand", 1);
            Assert.Equal(Status.Success, manager.IsSbaMachine(out isSbaMachine));
            Assert.True(isSbaMachine);
        }
    }
}
