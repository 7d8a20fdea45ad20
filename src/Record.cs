using System;

namespace SynoLor
{
    /// <summary>
    /// A record of the firmware event log.
    /// </summary>
    public class Record
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Record"/> class.
        /// </summary>
        /// <param name="sensorType">Sensor type.</param>
        /// <param name="eventType">Event type.</param>
        /// <param name="eventData">Event data.</param>
        /// <param name="message">Message.</param>
        /// <param name="timeStamp">Time of the event.</param>
        public Record(byte sensorType, byte eventType, byte[] eventData, string message, DateTime timeStamp)
        {
            this.SensorType = sensorType;
            this.EventType = eventType;
            this.EventData = eventData;
            this.Message = message;
            this.TimeStamp = timeStamp;
        }

        /// <summary>
        /// Sensor type.
        /// </summary>
        public byte SensorType { get; private set; }

        /// <summary>
        /// Event type.
        /// </summary>
        public byte EventType { get; private set; }

        /// <summary>
        /// Event data.
        /// </summary>
        public byte[] EventData { get; private set; }

        /// <summary>
        /// Message.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Time of the event.
        /// </summary>
        public DateTime TimeStamp { get; private set; }
    }
}
