/*
 * Checks, through ISbaFwManager, how the enrolled device answers account checks, realm lists,
 * network time and power package queries, by comparing each returned Status with the expected one.
 * Most tests start from the base fixture's Enrolled() and use the Sba credentials. The realm test
 * also adds a partial digest user through the admin login and captures Trace output to learn which
 * realm was reported missing. The firmware clock is read through StandIn to show that a time sync
 * moved it forward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Intel.Manageability.ACL;
using Stubs;
using Xunit;
using AclRealm = Intel.Manageability.ACL.Realm;

namespace SynoLor.Tests
{
    /// <summary>
    /// Tests for the account checks, network time and the power package.
    /// </summary>
    public class AccountTests : FirmwareTest
    {
        [Fact]
        public void IsWsmanConfiguredChecksTheSbaPassword()
        {
            ISbaFwManager manager = Enrolled();
            Assert.Equal(Status.Success, manager.IsWsmanConfigured(Sba));
            // The same user with a different password gives UnAuthorizedSbaFwUser, so the check
            // depends on the password and not only on the account existing.
            Assert.Equal(Status.UnAuthorizedSbaFwUser, manager.IsWsmanConfigured(Cred(Sba.User, "Other!Pass1")));
        }

        [Fact]
        public void GetRequiredRealmsGivesTheSevenRealms()
        {
            List<Realm> realms;
            Assert.Equal(Status.Success, SbaFwManagerFactory.Instance.GetRequiredRealms(out realms));
            // Assert.Equal compares the two sequences in order, so the seven realms must come back
            // in exactly this order, not merely as a set.
            Assert.Equal(new[] { "Ii", "Ren", "Ha", "AgentPresence", "Event", "Sh", "Alarm" }, realms.Select(realm => realm.ToString()));
        }

        [Fact]
        public void VerifyAccountNeedsThePowerPackageAndEveryRealm()
        {
            ISbaFwManager manager = Enrolled();
            Assert.Equal(Status.Success, manager.VerifyAccount(Sba, PowerPackage.S0));
            // GetPowerPackageIsS0AfterEnroll shows that the enrolled firmware is on S0, so asking
            // for Sx is a mismatch and gives InsufficientPrivileges even for the Sba account.
            Assert.Equal(Status.InsufficientPrivileges, manager.VerifyAccount(Sba, PowerPackage.Sx));

            Credentials partial = Cred("partial", "Part!al1");
            // These are six of the seven required realms, leaving out Alarm, so VerifyAccount must
            // fail and name Alarm as the one realm missing.
            var realms = new List<AclRealm> { AclRealm.Ii, AclRealm.Ren, AclRealm.Ha, AclRealm.AgentPresence, AclRealm.Event, AclRealm.Sh };
            LogIn(Admin).Config.ACL.CreateOrUpdateDigestUser(new DigestEntry(partial.User, partial.Password, realms, AccessPermission.NoAccess));
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // Trace.Listeners is shared by the whole process, so the listener is removed in
            // finally; otherwise it would go on capturing output after this test, even when the
            // assertion throws.
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Equal(Status.InsufficientPrivileges, manager.VerifyAccount(partial, PowerPackage.S0));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // The group takes the rest of the line after "realms are missing", because . does not
            // match a newline; once trimmed, it must be just Alarm.
            Assert.Equal("Alarm", Regex.Match(log.ToString(), "realms are missing (.*)").Groups[1].Value.Trim());
        }

        [Fact]
        public void SynchNetworkTimeSetsTheFirmwareClock()
        {
            ISbaFwManager manager = Enrolled();
            // Reading Value here needs the clock to have been set while enrolling; while the clock
            // is null, Value throws InvalidOperationException.
            DateTime enrolledAt = StandIn.FirmwareClock.Value;
            Assert.Equal(Status.Success, manager.SynchNetworkTime(Sba));
            Assert.True(StandIn.FirmwareClock.Value > enrolledAt);
            // An empty password gives WsManInvalidInput, not the UnAuthorizedSbaFwUser that a
            // wrong password gave in the account test.
            Assert.Equal(Status.WsManInvalidInput, manager.SynchNetworkTime(Cred(Sba.User, string.Empty)));
        }

        [Fact]
        public void GetPowerPackageIsS0AfterEnroll()
        {
            PowerPackage powerPackage;
            Assert.Equal(Status.Success, Enrolled().GetPowerPackage(Sba, out powerPackage));
            Assert.Equal(PowerPackage.S0, powerPackage);
        }
    }
}
