using System;

namespace SynoLor
{
    /// <summary>
    /// Class that represents an alarm clock setting.
    /// </summary>
    public class AlarmClockSettings
    {
        #region Constants
        /// <summary>
        /// Maximum number of alarm clock settings supported.
        /// </summary>
        public const int MaxAlarmClockSettings = 5;

        /// <summary>
        /// Defines the name prefix.
        /// </summary>
        public const string NamePrefix = "SBA";
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="nextAlarmTime">Next alarm time.</param>
        /// <param name="alarmInterval">Alarm interval.</param>
        /// <param name="name">Name of the alarm.</param>
        public AlarmClockSettings(DateTime nextAlarmTime, AlarmInterval alarmInterval, string name)
        {
            // Nothing is validated on construction; callers check Valid.
            this.NextAlarmTime = nextAlarmTime;
            this.AlarmInterval = alarmInterval;
            this.Name = name;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Next alarm time.
        /// </summary>
        public DateTime NextAlarmTime { get; set; }

        /// <summary>
        /// Alarm interval.
        /// </summary>
        public AlarmInterval AlarmInterval { get; set; }

        /// <summary>
        /// Name of the alarm.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets a value that indicates if it is a valid alarm clock setting.
        /// </summary>
        public Boolean Valid
        {
            get
            {
                // The name must begin with "SBA", compared case-sensitively. A null interval makes a
                // one-shot alarm; otherwise days must fit in a
                // UInt16 (0 to 65535), hours must be 0 to 23 and minutes 0 to 59. Only the year of
                // NextAlarmTime is checked, against the current local year and 2037 inclusive, so
                // an earlier moment in the current year still passes.
                return (!String.IsNullOrEmpty(this.Name))
                  && this.Name.StartsWith(AlarmClockSettings.NamePrefix, StringComparison.InvariantCulture)
                  && (this.AlarmInterval == null || ((this.AlarmInterval.Days >= 0)
                  && (this.AlarmInterval.Days <= UInt16.MaxValue)
                  && (this.AlarmInterval.Hours >= 0)
                  && (this.AlarmInterval.Hours < 24)
                  && (this.AlarmInterval.Minutes >= 0)
                  && (this.AlarmInterval.Minutes < 60)))
                  && (this.NextAlarmTime.Year >= DateTime.Now.Year)
                  && (this.NextAlarmTime.Year <= 2037);
            }
        }
        #endregion
    }
}
