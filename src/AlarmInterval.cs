namespace SynoLor
{
    /// <summary>
    /// Interval between two rings of a repeating alarm.
    /// </summary>
    public class AlarmInterval
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmInterval"/> class.
        /// </summary>
        /// <param name="days">Days.</param>
        /// <param name="hours">Hours.</param>
        /// <param name="minutes">Minutes.</param>
        public AlarmInterval(int days, int hours, int minutes)
        {
            this.Days = days;
            this.Hours = hours;
            this.Minutes = minutes;
        }

        /// <summary>
        /// Days.
        /// </summary>
        public int Days { get; private set; }

        /// <summary>
        /// Hours.
        /// </summary>
        public int Hours { get; private set; }

        /// <summary>
        /// Minutes.
        /// </summary>
        public int Minutes { get; private set; }
    }
}
