// Stand-in for Intel.Manageability.AgentPresence: the agents of the in-memory firmware
// (Manageability.cs). A change of state that one of the agent's actions asks an event for adds a
// record to the firmware event log.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.Manageability.Events;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.AgentPresence
{
    public enum AgentState
    {
        NotStarted,
        Started,
        Stopped,
        SelfStopped
    }

    public class AgentAction
    {
        public AgentAction(AgentState fromState, AgentState toState, bool eventOnTransition)
        {
            this.FromState = fromState;
            this.ToState = toState;
            this.EventOnTransition = eventOnTransition;
        }

        internal AgentState FromState { get; private set; }

        internal AgentState ToState { get; private set; }

        internal bool EventOnTransition { get; private set; }
    }

    public class Agent
    {
        public Agent(string applicationName, List<AgentAction> actions, ushort startupInterval, ushort timeoutInterval)
        {
            this.ApplicationName = applicationName;
            this.Actions = actions;
            this.StartupInterval = startupInterval;
            this.TimeoutInterval = timeoutInterval;
        }

        public string ApplicationName { get; private set; }

        public ushort StartupInterval { get; private set; }

        public ushort TimeoutInterval { get; private set; }

        public AgentState CurrentState { get; internal set; }

        internal List<AgentAction> Actions { get; private set; }
    }

    public class AgentPresenceFeature
    {
        internal AgentPresenceFeature(ConnectionInfoEX connection)
        {
            this.Remote = new RemoteAgentPresence(connection);
            this.Local = new LocalAgentPresence(connection);
        }

        public RemoteAgentPresence Remote { get; private set; }

        public LocalAgentPresence Local { get; private set; }
    }

    /// <summary>
    /// Agent definitions.
    /// </summary>
    public class RemoteAgentPresence
    {
        private readonly ConnectionInfoEX connection;

        internal RemoteAgentPresence(ConnectionInfoEX connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// A new agent is NotStarted; a redefined one keeps its state.
        /// </summary>
        public void CreateOrUpdateAgent(Agent agent)
        {
            Firmware.Run(this.connection, () =>
            {
                int index = Firmware.Agents.FindIndex(defined => defined.ApplicationName == agent.ApplicationName);
                if (index < 0)
                {
                    agent.CurrentState = AgentState.NotStarted;
                    Firmware.Agents.Add(agent);
                }
                else
                {
                    agent.CurrentState = Firmware.Agents[index].CurrentState;
                    Firmware.Agents[index] = agent;
                }
            });
        }

        public void DeleteAgent(string applicationName)
        {
            Firmware.Run(this.connection, () => Firmware.Agents.RemoveAll(agent => agent.ApplicationName == applicationName));
        }

        public void DeleteAllAgents()
        {
            Firmware.Run(this.connection, () => Firmware.Agents.Clear());
        }

        public List<Agent> GetAllAgents()
        {
            return Firmware.Run(this.connection, () => Firmware.Agents.ToList());
        }
    }

    /// <summary>
    /// What the agent on this host tells the firmware.
    /// </summary>
    public class LocalAgentPresence
    {
        /// <summary>
        /// Sensor type of the firmware's agent watchdog (IPMI "watchdog 2").
        /// </summary>
        private const byte WatchdogSensor = 0x23;

        /// <summary>
        /// IPMI event type of sensor-specific events.
        /// </summary>
        private const byte SensorSpecificEvent = 0x6F;

        private readonly ConnectionInfoEX connection;

        internal LocalAgentPresence(ConnectionInfoEX connection)
        {
            this.connection = connection;
        }

        public void StartPresence(string applicationName)
        {
            this.Move(applicationName, AgentState.Started);
        }

        public void ShutdownPresence(string applicationName)
        {
            this.Move(applicationName, AgentState.Stopped);
        }

        private void Move(string applicationName, AgentState state)
        {
            Firmware.Run(this.connection, () =>
            {
                Agent agent = Firmware.Agents.Find(defined => defined.ApplicationName == applicationName);
                if (agent == null)
                {
                    throw new ManageabilityIllegalInputException("No agent is named " + applicationName);
                }

                AgentState previous = agent.CurrentState;
                agent.CurrentState = state;
                if (agent.Actions.Any(action => action.FromState == previous && action.ToState == state && action.EventOnTransition))
                {
                    Firmware.Log.Add(new Record(
                        new SensorType(WatchdogSensor),
                        new EventType(SensorSpecificEvent),
                        new[] { (byte)previous, (byte)state },
                        String.Format("Agent {0} went from {1} to {2}", applicationName, previous, state),
                        DateTime.UtcNow));
                }
            });
        }
    }
}
