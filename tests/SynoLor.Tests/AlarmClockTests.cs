/*
 * Checks, through the ISbaFwManager, how SBA alarms are created, updated, capped, removed and
 * listed, and how alarms set through the admin account's alarm clock are renamed by
 * UpgradeSbaAlarmClockNames. Each test enrolls first, reads the SBA alarms back with SbaAlarms and
 * compares them as strings from Describe. That way name, next time and interval are checked in one
 * comparison, without relying on how AlarmClockSettings compares itself. The expected and created
 * alarms share the one Tomorrow value, so their times match exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.Manageability;
using Intel.Manageability.AlarmClock;
using Xunit;

namespace SynoLor.Tests
{
    /// <summary>
    /// Tests for the alarm clock and the upgrade of old alarm names.
    /// </summary>
    public class AlarmClockTests : FirmwareTest
    {
        /// <summary>
        /// Read once when the class is first used, so an alarm created in a test and the one it is
        /// compared with carry the identical time.
        /// </summary>
        private static readonly DateTime Tomorrow = DateTime.Now.AddDays(1);

        /// <summary>
        /// Lists the alarms with the SBA credentials and fails the test unless the call returns
        /// Success, so callers get only the list.
        /// </summary>
        private static List<AlarmClockSettings> SbaAlarms(ISbaFwManager manager)
        {
            List<AlarmClockSettings> alarms;
            Assert.Equal(Status.Success, manager.GetAllAlarmClockSettings(Sba, out alarms));
            return alarms;
        }

        /// <summary>
        /// Flattens an alarm into one comparable string: the name, the round-trip ("O") time and,
        /// only when there is an interval, its days, hours and minutes. For example, SBAHealth0
        /// with AlarmInterval(1, 2, 30) ends in "every 1d2h30m", and a null interval leaves that
        /// suffix off.
        /// </summary>
        private static string Describe(AlarmClockSettings alarm)
        {
            return alarm.AlarmInterval == null
                ? String.Format("{0} at {1:O}", alarm.Name, alarm.NextAlarmTime)
                : String.Format("{0} at {1:O} every {2}d{3}h{4}m", alarm.Name, alarm.NextAlarmTime, alarm.AlarmInterval.Days, alarm.AlarmInterval.Hours, alarm.AlarmInterval.Minutes);
        }

        /// <summary>
        /// Saving a name that already exists replaces its alarm instead of adding one. Once the
        /// list holds MaxAlarmClockSettings alarms, a new name gets MaxLimitReached, but an
        /// existing name can still be updated.
        /// </summary>
        [Fact]
        public void CreateOrUpdateAlarmClockSettingsKeepsAtMostFiveSbaAlarms()
        {
            ISbaFwManager manager = Enrolled();
            var health = new AlarmClockSettings(Tomorrow, new AlarmInterval(1, 2, 30), "SBAHealth0");
            Assert.Equal(Status.Success, manager.CreateOrUpdateAlarmClockSettings(Sba, health));
            Assert.Equal(new[] { Describe(health) }, SbaAlarms(manager).Select(Describe));

            var updated = new AlarmClockSettings(Tomorrow, new AlarmInterval(0, 12, 0), "SBAHealth0");
            Assert.Equal(Status.Success, manager.CreateOrUpdateAlarmClockSettings(Sba, updated));
            Assert.Equal(new[] { Describe(updated) }, SbaAlarms(manager).Select(Describe));

            // Starts at 1 because SBAHealth0 already takes one slot, so the loop ends with exactly
            // MaxAlarmClockSettings alarms.
            for (int i = 1; i < AlarmClockSettings.MaxAlarmClockSettings; i++)
            {
                Assert.Equal(Status.Success, manager.CreateOrUpdateAlarmClockSettings(Sba, new AlarmClockSettings(Tomorrow, new AlarmInterval(1, 0, 0), "SBAOther" + i)));
            }
            Assert.Equal(Status.MaxLimitReached, manager.CreateOrUpdateAlarmClockSettings(Sba, new AlarmClockSettings(Tomorrow, new AlarmInterval(1, 0, 0), "SBASixth")));
            // At the limit, saving an existing name counts as an update and still succeeds.
            Assert.Equal(Status.Success, manager.CreateOrUpdateAlarmClockSettings(Sba, health));
            Assert.Contains(Describe(health), SbaAlarms(manager).Select(Describe));

            // Unlike every name above, "Health" does not start with "SBA"; the call returns
            // WsManInvalidInput rather than MaxLimitReached, even with the list full.
            Assert.Equal(Status.WsManInvalidInput, manager.CreateOrUpdateAlarmClockSettings(Sba, new AlarmClockSettings(Tomorrow, new AlarmInterval(1, 0, 0), "Health")));
        }

        /// <summary>
        /// A null interval given on create comes back from the list as an interval of zero days,
        /// hours and minutes, not as null. That is why this test reads the fields instead of
        /// comparing with Describe.
        /// </summary>
        [Fact]
        public void AOneShotAlarmHasNoInterval()
        {
            ISbaFwManager manager = Enrolled();
            Assert.Equal(Status.Success, manager.CreateOrUpdateAlarmClockSettings(Sba, new AlarmClockSettings(Tomorrow, null, "SBAOnce")));
            // Single also fails the test unless exactly one SBA alarm exists.
            AlarmClockSettings once = SbaAlarms(manager).Single();
            Assert.Equal("SBAOnce", once.Name);
            Assert.Equal(new[] { 0, 0, 0 }, new[] { once.AlarmInterval.Days, once.AlarmInterval.Hours, once.AlarmInterval.Minutes });
        }

        /// <summary>
        /// An alarm saved through the admin account's own AlarmClock, under a name that does not
        /// start with "SBA", is left out of the SBA listing.
        /// </summary>
        [Fact]
        public void OnlySbaAlarmsAreListed()
        {
            ISbaFwManager manager = Enrolled();
            LogIn(Admin).AlarmClock.CreateOrUpdateAlarms(new AlarmClockList
            {
                OptionalAlarms = new List<OptionalAlarm> { new OptionalAlarm("Backup", Tomorrow, TimeZoneInfo.Utc, TimeSpan.FromDays(1)) }
            });
            Assert.Empty(SbaAlarms(manager));
        }

        [Fact]
        public void DisableAlarmClockSettingsRemovesAnSbaAlarm()
        {
            ISbaFwManager manager = Enrolled();
            Assert.Equal(Status.Success, manager.CreateOrUpdateAlarmClockSettings(Sba, new AlarmClockSettings(Tomorrow, new AlarmInterval(1, 0, 0), "SBAHealth0")));
            Assert.Equal(Status.Success, manager.DisableAlarmClockSettings(Sba, "SBAHealth0"));
            Assert.Empty(SbaAlarms(manager));
            // The second disable of the same name returns InputDataNotExistInFw, which shows the
            // first one removed it.
            Assert.Equal(Status.InputDataNotExistInFw, manager.DisableAlarmClockSettings(Sba, "SBAHealth0"));
        }

        /// <summary>
        /// With version 2.0, the default alarm becomes SBAHealth0 and the optional alarms "1" and
        /// "2" become SBAHealth1 and SBAEnergy, keeping their times and intervals. For example,
        /// TimeSpan(7, 0, 30, 0) maps to AlarmInterval(7, 0, 30) as days, hours and minutes.
        /// </summary>
        [Fact]
        public void UpgradeSbaAlarmClockNamesRenamesTheAlarmsOfVersion2_0()
        {
            ISbaFwManager manager = Enrolled();
            IAMTInstance admin = LogIn(Admin);
            admin.AlarmClock.CreateOrUpdateAlarms(new AlarmClockList
            {
                DefaultAlarm = new DefaultAlarmDetails(Tomorrow, new TimeSpan(1, 0, 0, 0)),
                OptionalAlarms = new List<OptionalAlarm>
                {
                    new OptionalAlarm("1", Tomorrow.AddHours(1), TimeZoneInfo.Utc, new TimeSpan(0, 6, 0, 0)),
                    new OptionalAlarm("2", Tomorrow.AddHours(2), TimeZoneInfo.Utc, new TimeSpan(7, 0, 30, 0))
                }
            });

            // Version 2.1 renames nothing, so no alarm carries an SBA name yet.
            Assert.Equal(Status.Success, manager.UpgradeSbaAlarmClockNames(Sba, new Version("2.1")));
            Assert.Empty(SbaAlarms(manager));

            Assert.Equal(Status.Success, manager.UpgradeSbaAlarmClockNames(Sba, new Version("2.0")));
            Assert.Equal(
                new[]
                {
                    Describe(new AlarmClockSettings(Tomorrow, new AlarmInterval(1, 0, 0), "SBAHealth0")),
                    Describe(new AlarmClockSettings(Tomorrow.AddHours(1), new AlarmInterval(0, 6, 0), "SBAHealth1")),
                    Describe(new AlarmClockSettings(Tomorrow.AddHours(2), new AlarmInterval(7, 0, 30), "SBAEnergy"))
                },
                SbaAlarms(manager).Select(Describe));
            // The default alarm is gone afterwards: it is moved, not copied.
            Assert.Null(admin.AlarmClock.GetAllAlarmsSettings().DefaultAlarm);
        }
    }
}
