using System;
using Intel.Manageability.AgentPresence;

namespace SynoLor
{
    /// <summary>
    /// Represent an agent.
    /// </summary>
    public class Agent: IEquatable<Agent>
    {
        /// <summary>
        /// Defines the max size of the application name.
        /// </summary>
        public const int MaxApplicationNameLength = 16;

        /// <summary>
        /// Application name.
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Startup timeout (in seconds).
        /// </summary>
        public ushort StartupTimeout { get; set; }

        /// <summary>
        /// Heartbeat timeout (in seconds).
        /// </summary>
        public ushort HeartbeatTimeout { get; set; }

        /// <summary>
        /// State of the agent.
        /// </summary>
        public AgentState State { get; set; }

        /// <summary>
        /// Gets a value indicating whether its a valid object.
        /// </summary>
        public bool Valid
        {
            // The name must be non-null, non-empty and at most 16 characters long, so a
            // 16-character name passes and a 17-character one fails.
            get { return 
                !String.IsNullOrEmpty(this.ApplicationName)
                && this.ApplicationName.Length <= Agent.MaxApplicationNameLength; 
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Agent"/> class.
        /// </summary>
        /// <param name="applicationName">Application name.</param>
        /// <param name="startupTimeout">Startup timeout (in seconds).</param>
        /// <param name="heartbeatTimeout">Heartbeat timeout (in seconds).</param>
        /// <param name="state">State of the agent.</param>
        public Agent(string applicationName, ushort startupTimeout, ushort heartbeatTimeout, AgentState state)
        {
            this.ApplicationName = applicationName;
            this.StartupTimeout = startupTimeout;
            this.HeartbeatTimeout = heartbeatTimeout;
            this.State = state;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Agent"/> class.
        /// </summary>
        /// <param name="applicationName">Application name.</param>
        /// <param name="startupTimeout">Startup timeout (in seconds).</param>
        /// <param name="heartbeatTimeout">Heartbeat timeout (in seconds).</param>
        public Agent(string applicationName, ushort startupTimeout, ushort heartbeatTimeout)
        {
            this.ApplicationName = applicationName;
            this.StartupTimeout = startupTimeout;
            this.HeartbeatTimeout = heartbeatTimeout;
            // Without an explicit state, a new agent starts as NotStarted.
            this.State = AgentState.NotStarted;
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>true if the current object is equal to the other parameter; otherwise, false.</returns>
        public bool Equals(Agent other)
        {
            // This calls the overloaded == operator. That operator checks references before
            // calling Equals, so it does not recurse back into this method.
            if (other == null)
                return false;

            // State is deliberately left out, so two agents that differ only in state compare
            // equal. Names are compared ordinally and case-sensitively.
            return (this.ApplicationName == other.ApplicationName)
                && (this.HeartbeatTimeout == other.HeartbeatTimeout)
                && (this.StartupTimeout == other.StartupTimeout);
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            // The hash uses the same three fields as Equals and leaves out State, so equal agents
            // always hash alike; a null name hashes like an empty one.
            return (this.ApplicationName ?? String.Empty).GetHashCode()
                ^ this.HeartbeatTimeout.GetHashCode()
                ^ this.StartupTimeout.GetHashCode();
        }
        
        /// <summary>
        /// Determines whether the specified System.Object is equal to the current System.Object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // A null argument, or an object that is not an Agent, yields false.
            Agent other = obj as Agent;
            return object.ReferenceEquals(other, null) ? false : this.Equals(other);
        }

        /// <summary>
        /// Compare two values.
        /// </summary>
        /// <param name="a1">First value.</param>
        /// <param name="a2">Second value.</param>
        /// <returns>True if both are equal.</returns>
        public static bool operator ==(Agent a1, Agent a2)
        {
            // This also covers the case where both arguments are null, which compares equal.
            if (Object.ReferenceEquals(a1, a2))
                return true;

            // Exactly one side is null here, so the two cannot be equal.
            if (ReferenceEquals(a1, null) || ReferenceEquals(a2, null))
                return false;

            return a1.Equals(a2);
        }

        /// <summary>
        /// Compare two values.
        /// </summary>
        /// <param name="a1">First value.</param>
        /// <param name="a2">Second value.</param>
        /// <returns>True if both are different</returns>
        public static bool operator !=(Agent a1, Agent a2)
        {
            return !(a1 == a2);
        }
    }
}
