/*
 * Exercises agent definitions, agent presence and the firmware event log through ISbaFwManager.
 * Each test starts from an enrolled device and uses the Sba credentials. Helpers list the agents,
 * define agents with the arguments 60 and 30, and start an agent and then poll until it reports
 * Started. The tests check the limits on name length and agent count, deletion, the Started and
 * Stopped states, InputDataNotExistInFw for unknown names, and which shutdowns reach the log.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Intel.Manageability.AgentPresence;
using Xunit;

namespace SynoLor.Tests
{
    /// <summary>
    /// Tests for agent definitions, agent presence and the firmware event log.
    /// </summary>
    public class AgentTests : FirmwareTest
    {
        /// <summary>
        /// This asserts Success on each read, so every poll in StartAndWait also checks that
        /// listing the agents keeps working.
        /// </summary>
        private static List<Agent> Agents(ISbaFwManager manager)
        {
            List<Agent> agents;
            Assert.Equal(Status.Success, manager.GetAllAgents(Sba, out agents));
            return agents;
        }

        private static ISbaFwManager EnrolledWith(params string[] applicationNames)
        {
            ISbaFwManager manager = Enrolled();
            foreach (string applicationName in applicationNames)
            {
                Assert.Equal(Status.Success, manager.CreateOrUpdateAgentDefinition(Sba, new Agent(applicationName, 60, 30), false));
            }
            return manager;
        }

        /// <summary>
        /// StartPresence only queues the start, so wait for it.
        /// </summary>
        private static void StartAndWait(ISbaFwManager manager, string applicationName)
        {
            Assert.Equal(Status.Success, manager.StartPresence(Sba, applicationName));
            // SpinUntil re-reads the agent list on each spin and returns false once 5000 ms pass
            // without the agent reaching Started, which fails the test.
            Assert.True(SpinWait.SpinUntil(() => Agents(manager).Single(agent => agent.ApplicationName == applicationName).State == AgentState.Started, 5000));
        }

        [Fact]
        public void CreateOrUpdateAgentDefinitionKeepsAtMost16Agents()
        {
            ISbaFwManager manager = EnrolledWith("SBAAgent");
            Agent agent = Agents(manager).Single();
            // Agent compares by value: a newly built Agent with the same arguments equals the
            // stored one.
            Assert.Equal(new Agent("SBAAgent", 60, 30), agent);
            Assert.Equal(AgentState.NotStarted, agent.State);
            // Two agents with null names collapse into one set entry, so Equals and GetHashCode
            // both handle a null name.
            Assert.Single(new HashSet<Agent> { new Agent(null, 60, 30), new Agent(null, 60, 30) });

            // This name is 17 characters long and is refused with WsManInvalidInput, while the
            // 8-character SBAAgent was accepted.
            Assert.Equal(Status.WsManInvalidInput, manager.CreateOrUpdateAgentDefinition(Sba, new Agent("SBAAgent-17-chars", 60, 30), false));

            // SBAAgent plus Agent1 to Agent15 make 16 definitions, so the next new name, Agent16,
            // would be the 17th and gets MaxLimitReached.
            for (int i = 1; i < 16; i++)
            {
                Assert.Equal(Status.Success, manager.CreateOrUpdateAgentDefinition(Sba, new Agent("Agent" + i, 60, 30), false));
            }
            Assert.Equal(Status.MaxLimitReached, manager.CreateOrUpdateAgentDefinition(Sba, new Agent("Agent16", 60, 30), false));
            // Redefining an existing name still succeeds at the limit, because it updates that
            // agent instead of adding a new one.
            Assert.Equal(Status.Success, manager.CreateOrUpdateAgentDefinition(Sba, new Agent("SBAAgent", 120, 30), false));
            Assert.Contains(new Agent("SBAAgent", 120, 30), Agents(manager));
        }

        [Fact]
        public void DeleteAgentAndDeleteAllAgentsRemoveDefinitions()
        {
            ISbaFwManager manager = EnrolledWith("SBAAgent", "Other", "Third");
            Assert.Equal(Status.Success, manager.DeleteAgent(Sba, "Other"));
            // The remaining agents keep their definition order, since this sequence comparison is
            // ordered.
            Assert.Equal(new[] { "SBAAgent", "Third" }, Agents(manager).Select(agent => agent.ApplicationName));
            Assert.Equal(Status.Success, manager.DeleteAllAgents(Sba));
            Assert.Empty(Agents(manager));
        }

        [Fact]
        public void PresenceStartsAndShutsDownAnAgent()
        {
            ISbaFwManager manager = EnrolledWith("SBAAgent");
            StartAndWait(manager, "SBAAgent");
            Assert.Equal(Status.Success, manager.ShutdownPresence(Sba, "SBAAgent"));
            // The state is read straight after ShutdownPresence, with no wait, so the shutdown
            // must take effect at once, unlike the start.
            Assert.Equal(AgentState.Stopped, Agents(manager).Single().State);

            // An unknown name gives InputDataNotExistInFw both for starting and for shutting down.
            Assert.Equal(Status.InputDataNotExistInFw, manager.StartPresence(Sba, "Unknown"));
            Assert.Equal(Status.InputDataNotExistInFw, manager.ShutdownPresence(Sba, "Unknown"));
        }

        [Fact]
        public void GetFwLogsHoldsTheShutdownOfARegularAgent()
        {
            ISbaFwManager manager = EnrolledWith("SBAAgent");
            // This agent is defined with true as the last argument, unlike SBAAgent. Its shutdown
            // below must leave no record, because the log has to hold exactly one.
            Assert.Equal(Status.Success, manager.CreateOrUpdateAgentDefinition(Sba, new Agent("SelfWatching", 60, 30), true));
            StartAndWait(manager, "SBAAgent");
            StartAndWait(manager, "SelfWatching");
            Assert.Equal(Status.Success, manager.ShutdownPresence(Sba, "SBAAgent"));
            Assert.Equal(Status.Success, manager.ShutdownPresence(Sba, "SelfWatching"));

            List<Record> records;
            Assert.Equal(Status.Success, manager.GetFwLogs(Sba, out records));
            // Assert.Single fails unless there is exactly one record, and it returns that record;
            // its message must name SBAAgent.
            Assert.Contains("SBAAgent", Assert.Single(records).Message);
        }
    }
}
