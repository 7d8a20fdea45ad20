// Stand-in for the Intel.Manageability WS-Man client, which reaches the management engine (ME)
// through the LMS service: one in-memory firmware in this process. Its logins follow the ME's
// provisioning state in the MEILib stand-in: while unprovisioned only the local system account
// that MEILib reports gets in, after Config.Setup user "admin" and the digest users do, and when
// the ME reads unprovisioned again its accounts, alarms, agents and log are gone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

using Intel.Manageability.ACL;
using Intel.Manageability.AgentPresence;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.Events;
using Intel.Manageability.Exceptions;
using Intel.Manageability.PowerPackages;

namespace Intel.Manageability
{
    /// <summary>
    /// Where and as whom to connect. The firmware is in this process, so only the account counts.
    /// </summary>
    public class ConnectionInfoEX
    {
        public enum AuthMethod
        {
            Digest
        }

        /// <summary>
        /// Only userName and password are kept; host, secure, certificate and authentication are
        /// ignored, whereas the real client uses the host to reach the ME.
        /// </summary>
        public ConnectionInfoEX(string host, string userName, SecureString password, bool secure, string certificate, AuthMethod authentication)
        {
            this.UserName = userName;
            this.Password = password;
        }

        internal string UserName { get; private set; }

        internal SecureString Password { get; private set; }
    }

    public static class AMTInstanceFactory
    {
        /// <summary>
        /// Logs in; throws ManageabilityException with HTTP status 401 when the firmware refuses the account.
        /// </summary>
        public static IAMTInstance CreateEX(ConnectionInfoEX connection)
        {
            return Firmware.Run(connection, () => new AmtInstance(connection));
        }
    }

    public interface IAMTInstance
    {
        ConfigFeature Config { get; }

        TimeSynchronizationFeature TimeSynchronization { get; }

        AlarmClockFeature AlarmClock { get; }

        AgentPresenceFeature AgentPresence { get; }

        EventsFeature Events { get; }

        PowerPackagesFeature PowerPackages { get; }
    }

    internal class AmtInstance : IAMTInstance
    {
        internal AmtInstance(ConnectionInfoEX connection)
        {
            this.Config = new ConfigFeature(connection);
            this.TimeSynchronization = new TimeSynchronizationFeature(connection);
            this.AlarmClock = new AlarmClockFeature(connection);
            this.AgentPresence = new AgentPresenceFeature(connection);
            this.Events = new EventsFeature(connection);
            this.PowerPackages = new PowerPackagesFeature(connection);
        }

        public ConfigFeature Config { get; private set; }

        public TimeSynchronizationFeature TimeSynchronization { get; private set; }

        public AlarmClockFeature AlarmClock { get; private set; }

        public AgentPresenceFeature AgentPresence { get; private set; }

        public EventsFeature Events { get; private set; }

        public PowerPackagesFeature PowerPackages { get; private set; }
    }

    public class ConfigFeature
    {
        private readonly ConnectionInfoEX connection;

        internal ConfigFeature(ConnectionInfoEX connection)
        {
            this.connection = connection;
            this.ACL = new AclFeature(connection);
            this.NetworkAdmin = new NetworkAdminFeature(connection);
        }

        public AclFeature ACL { get; private set; }

        public NetworkAdminFeature NetworkAdmin { get; private set; }

        /// <summary>
        /// Host-based setup: sets the admin password and marks the ME provisioned.
        /// </summary>
        public void Setup(string adminPassword)
        {
            Firmware.Run(this.connection, () =>
            {
                Firmware.AdminPassword = adminPassword;
                MeiDevice.Set("ProvisioningState", Firmware.ProvisionedState);
                MeiDevice.Set("ProvisioningMode", Firmware.ClientControlMode);
            });
        }
    }

    public class NetworkAdminFeature
    {
        private readonly ConnectionInfoEX connection;

        internal NetworkAdminFeature(ConnectionInfoEX connection)
        {
            this.connection = connection;
        }

        public void DisableNetwork()
        {
            Firmware.Run(this.connection, () =>
            {
                if (!Firmware.NetworkEnabled)
                {
                    throw new NetworkAdminManageabilityException(NetworkAdminFailures.AlreadyDisabled, "The network interface is already disabled");
                }
                Firmware.NetworkEnabled = false;
            });
        }
    }

    public class TimeSynchronizationFeature
    {
        private readonly ConnectionInfoEX connection;

        internal TimeSynchronizationFeature(ConnectionInfoEX connection)
        {
            this.connection = connection;
        }

        public void SetUtcNetworkTime()
        {
            Firmware.Run(this.connection, () => Firmware.Clock = DateTime.UtcNow);
        }
    }

    /// <summary>
    /// The state of the in-memory firmware; every request logs in again, as a digest request does.
    /// </summary>
    internal static class Firmware
    {
        private const string AdminUser = "admin";
        internal const uint ProvisionedState = 2;
        internal const uint ClientControlMode = 1;

        internal static readonly object Sync = new object();
        internal static readonly List<DigestEntry> DigestUsers = new List<DigestEntry>();
        internal static readonly List<OptionalAlarm> OptionalAlarms = new List<OptionalAlarm>();
        internal static readonly List<AgentPresence.Agent> Agents = new List<AgentPresence.Agent>();
        internal static readonly List<Record> Log = new List<Record>();

        internal static string AdminPassword;
        internal static DefaultAlarmDetails? DefaultAlarm;
        internal static bool NetworkEnabled;
        internal static uint InactivityTimeout;
        internal static SupportedGetPowerPackages PowerPackage;
        internal static DateTime? Clock;

        static Firmware()
        {
            Reset();
        }

        /// <summary>
        /// A new device: network on, power package Sx, clock never set, no accounts.
        /// </summary>
        internal static void Reset()
        {
            lock (Sync)
            {
                NetworkEnabled = true;
                InactivityTimeout = 30;
                PowerPackage = SupportedGetPowerPackages.Sx;
                Clock = null;
                Forget();
            }
        }

        internal static T Run<T>(ConnectionInfoEX connection, Func<T> operation)
        {
            lock (Sync)
            {
                if (!Accepts(connection.UserName, ToPlainText(connection.Password)))
                {
                    throw new ManageabilityException("The firmware refused " + connection.UserName + ": HTTP status 401 (Unauthorized)");
                }
                return operation();
            }
        }

        internal static void Run(ConnectionInfoEX connection, Action operation)
        {
            Run(connection, () =>
            {
                operation();
                return true;
            });
        }

        private static string ToPlainText(SecureString value)
        {
            return new NetworkCredential(String.Empty, value).Password;
        }

        private static bool Accepts(string user, string password)
        {
            uint state = 0;
            MeiDevice.MEI_GetProvisioningState(ref state);
            if (state != ProvisionedState)
            {
                Forget();
                var localUser = new StringBuilder(33);
                var localPassword = new StringBuilder(33);
                MeiDevice.MEI_GetLocalSystemAccount(localUser, localPassword);
                return user == localUser.ToString() && password == localPassword.ToString();
            }

            if (user == AdminUser)
            {
                return password == AdminPassword;
            }
            return DigestUsers.Any(entry => entry.UserName == user && ToPlainText(entry.Password) == password);
        }

        /// <summary>
        /// What the firmware loses when it is unprovisioned.
        /// </summary>
        private static void Forget()
        {
            AdminPassword = null;
            DigestUsers.Clear();
            DefaultAlarm = null;
            OptionalAlarms.Clear();
            Agents.Clear();
            Log.Clear();
        }
    }

    /// <summary>
    /// The MEILib stand-in, which holds the ME's provisioning state.
    /// </summary>
    internal static class MeiDevice
    {
        private const string MeiLibDll = ".\\MEILib.dll";

        [DllImport(MeiLibDll)]
        internal static extern UInt32 MEI_GetLocalSystemAccount(StringBuilder username, StringBuilder password);

        [DllImport(MeiLibDll)]
        internal static extern UInt32 MEI_GetProvisioningState(ref UInt32 state);

        [DllImport(MeiLibDll)]
        private static extern UInt32 MEIStub_Set(string fact, UInt32 value);

        internal static void Set(string fact, UInt32 value)
        {
            if (MEIStub_Set(fact, value) != 0)
            {
                throw new ArgumentException("The ME has no fact " + fact, "fact");
            }
        }
    }
}
