// Stand-in for Intel.Manageability.AlarmClock: the alarms of the in-memory firmware
// (Manageability.cs), a default alarm and optional alarms by name. The stand-in's alarms never ring.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.Manageability.Exceptions;

namespace Intel.Manageability.AlarmClock
{
    public enum DeleteOptions
    {
        DeleteOnEntry
    }

    public struct DefaultAlarmDetails
    {
        public DefaultAlarmDetails(DateTime startTime, TimeSpan interval)
            : this()
        {
            this.StartTime = startTime;
            this.Interval = interval;
        }

        public DateTime StartTime { get; private set; }

        public TimeSpan Interval { get; private set; }
    }

    public class OptionalAlarm
    {
        /// <summary>
        /// A repeating alarm.
        /// </summary>
        public OptionalAlarm(string alarmName, DateTime startTime, TimeZoneInfo timeZone, TimeSpan interval)
        {
            this.AlarmName = alarmName;
            this.StartTime = startTime;
            this.TimeZone = timeZone;
            this.Interval = interval;
        }

        /// <summary>
        /// A one-shot alarm, which has no interval.
        /// </summary>
        public OptionalAlarm(string alarmName, DateTime startTime, TimeZoneInfo timeZone, DeleteOptions deleteOptions)
            : this(alarmName, startTime, timeZone, TimeSpan.Zero)
        {
        }

        public string AlarmName { get; private set; }

        public DateTime StartTime { get; private set; }

        public TimeZoneInfo TimeZone { get; private set; }

        public TimeSpan Interval { get; private set; }
    }

    public class AlarmClockList
    {
        public AlarmClockList()
        {
            this.OptionalAlarms = new List<OptionalAlarm>();
        }

        public DefaultAlarmDetails? DefaultAlarm { get; set; }

        public List<OptionalAlarm> OptionalAlarms { get; set; }
    }

    public class AlarmClockFeature
    {
        private readonly ConnectionInfoEX connection;

        internal AlarmClockFeature(ConnectionInfoEX connection)
        {
            this.connection = connection;
        }

        public AlarmClockList GetAllAlarmsSettings()
        {
            return Firmware.Run(this.connection, () => new AlarmClockList
            {
                DefaultAlarm = Firmware.DefaultAlarm,
                OptionalAlarms = Firmware.OptionalAlarms.ToList()
            });
        }

        /// <summary>
        /// Sets the default alarm when the list has one, and each optional alarm by name; no alarm
        /// may start in the past.
        /// </summary>
        public void CreateOrUpdateAlarms(AlarmClockList alarms)
        {
            Firmware.Run(this.connection, () =>
            {
                DateTime now = DateTime.UtcNow;
                if ((alarms.DefaultAlarm != null && alarms.DefaultAlarm.Value.StartTime < now)
                    || alarms.OptionalAlarms.Any(alarm => alarm.StartTime < now))
                {
                    throw new ManageabilityException("The alarm was refused: please ensure the time and the interval are valid");
                }

                if (alarms.DefaultAlarm != null)
                {
                    Firmware.DefaultAlarm = alarms.DefaultAlarm;
                }
                foreach (OptionalAlarm alarm in alarms.OptionalAlarms)
                {
                    int index = Firmware.OptionalAlarms.FindIndex(set => set.AlarmName == alarm.AlarmName);
                    if (index < 0)
                    {
                        Firmware.OptionalAlarms.Add(alarm);
                    }
                    else
                    {
                        Firmware.OptionalAlarms[index] = alarm;
                    }
                }
            });
        }

        public void DeleteAllAlarms()
        {
            Firmware.Run(this.connection, () =>
            {
                Firmware.DefaultAlarm = null;
                Firmware.OptionalAlarms.Clear();
            });
        }

        public void DeleteOptionalAlarm(string alarmName)
        {
            Firmware.Run(this.connection, () => Firmware.OptionalAlarms.RemoveAll(alarm => alarm.AlarmName == alarmName));
        }
    }
}
