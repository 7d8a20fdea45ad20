// Stand-in for Intel.Manageability.Events: the event log of the in-memory firmware (Manageability.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.Manageability.Events
{
    public class SensorType
    {
        internal SensorType(byte id)
        {
            this.Id = id;
        }

        public byte Id { get; private set; }
    }

    public class EventType
    {
        internal EventType(byte id)
        {
            this.Id = id;
        }

        public byte Id { get; private set; }
    }

    public class Record
    {
        internal Record(SensorType sensorType, EventType eventType, byte[] eventData, string message, DateTime timeStamp)
        {
            this.SensorType = sensorType;
            this.EventType = eventType;
            this.EventData = eventData;
            this.Message = message;
            this.TimeStamp = timeStamp;
        }

        public SensorType SensorType { get; private set; }

        public EventType EventType { get; private set; }

        public byte[] EventData { get; private set; }

        public string Message { get; private set; }

        public DateTime TimeStamp { get; private set; }
    }

    public class EventsFeature
    {
        internal EventsFeature(ConnectionInfoEX connection)
        {
            this.Log = new EventLogFeature(connection);
        }

        public EventLogFeature Log { get; private set; }
    }

    public class EventLogFeature
    {
        private readonly ConnectionInfoEX connection;

        internal EventLogFeature(ConnectionInfoEX connection)
        {
            this.connection = connection;
        }

        public List<Record> GetAllRecords()
        {
            return Firmware.Run(this.connection, () => Firmware.Log.ToList());
        }
    }
}
