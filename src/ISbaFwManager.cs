using System;
using System.Collections.Generic;

namespace SynoLor
{
    /// <summary>
    /// Manages the management engine firmware of the platform; SbaFwManagerFactory hands it out.
    /// </summary>
    public interface ISbaFwManager
    {
        /// <summary>
        /// Checks whether the machine can run SBA.
        /// </summary>
        Status IsSbaMachine(out bool isSbaMachine);

        /// <summary>
        /// Checks whether the firmware is of a vPro brand.
        /// </summary>
        Status IsVProMachine(out bool isVProMachine);

        /// <summary>
        /// Checks whether the firmware is provisioned.
        /// </summary>
        Status IsFwConfigured(out bool isFwConfigured);

        /// <summary>
        /// Checks that the firmware accepts the SBA account.
        /// </summary>
        Status IsWsmanConfigured(Credentials sbaCred);

        /// <summary>
        /// Provisions the firmware with the admin account and creates the SBA account.
        /// </summary>
        Status Enroll(Credentials adminCred, Credentials sbaCred);

        /// <summary>
        /// Unprovisions the firmware.
        /// </summary>
        Status UnConfigure();

        /// <summary>
        /// Gets the realms the SBA account needs.
        /// </summary>
        Status GetRequiredRealms(out List<Realm> realms);

        /// <summary>
        /// Checks that the SBA account holds the required realms and the firmware the power package.
        /// </summary>
        Status VerifyAccount(Credentials sbaCred, PowerPackage requieredPowerPackage);

        /// <summary>
        /// Sets the firmware clock to the time of the host.
        /// </summary>
        Status SynchNetworkTime(Credentials sbaCred);

        /// <summary>
        /// Creates an SBA alarm, or updates the one of the same name.
        /// </summary>
        Status CreateOrUpdateAlarmClockSettings(Credentials sbaCred, AlarmClockSettings alarmClockSettings);

        /// <summary>
        /// Gives the alarms of versions before 2.1 their SBA names.
        /// </summary>
        Status UpgradeSbaAlarmClockNames(Credentials sbaCred, Version prevVersion);

        /// <summary>
        /// Removes an SBA alarm.
        /// </summary>
        Status DisableAlarmClockSettings(Credentials sbaCred, string alarmClockSettingsName);

        /// <summary>
        /// Gets the power package of the firmware.
        /// </summary>
        Status GetPowerPackage(Credentials sbaCred, out PowerPackage powerPackage);

        /// <summary>
        /// Gets the SBA alarms.
        /// </summary>
        Status GetAllAlarmClockSettings(Credentials sbaCred, out List<AlarmClockSettings> allAlarmClockSettings);

        /// <summary>
        /// Defines an agent, or redefines the one of the same name.
        /// </summary>
        Status CreateOrUpdateAgentDefinition(Credentials sbaCred, Agent agentData, bool selfMonitoring);

        /// <summary>
        /// Removes an agent definition.
        /// </summary>
        Status DeleteAgent(Credentials sbaCred, string applicationName);

        /// <summary>
        /// Removes all agent definitions.
        /// </summary>
        Status DeleteAllAgents(Credentials sbaCred);

        /// <summary>
        /// Gets the agent definitions with their states.
        /// </summary>
        Status GetAllAgents(Credentials sbaCred, out List<Agent> agents);

        /// <summary>
        /// Starts the presence of an agent.
        /// </summary>
        Status StartPresence(Credentials sbaCred, string applicationName);

        /// <summary>
        /// Gets the firmware event log.
        /// </summary>
        Status GetFwLogs(Credentials sbaCred, out List<Record> records);

        /// <summary>
        /// Shuts down the presence of an agent.
        /// </summary>
        Status ShutdownPresence(Credentials sbaCred, string applicationName);

        /// <summary>
        /// Gets the control mode the firmware was provisioned in.
        /// </summary>
        Status GetProvisioningMode(out ProvisioningMode provisioningMode);

        /// <summary>
        /// Gets the version of the HECI interface.
        /// </summary>
        Status GetHeciVersion(ref UInt32 majorHeciVersion, ref UInt32 minorHeciVersion, ref UInt32 heciHotfixVersion,
            ref UInt32 heciBuildVersion);
    }
}
