/*
 * Runs one pass over the firmware manager and prints each returned status. It sets the platform to
 * Sbt and then reads the manager from SbaFwManagerFactory. It enrolls an admin account and an SBA
 * account, and the SBA credentials then sign every later call. Each status is only printed, so a
 * failing step does not stop the ones after it. UnConfigure closes the run and unprovisions the
 * firmware.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Intel.SBA.Utils;
using SynoLor;

namespace Example
{
    /// <summary>
    /// Enrolls the firmware, uses each of its features once and unconfigures it again.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Sends Trace output to the console, so SbaLogger messages appear between the printed
            // statuses.
            Trace.Listeners.Add(new ConsoleTraceListener());
            PlatformFeatureManager.Instance.MyPlatform = Platform.Sbt;
            ISbaFwManager manager = SbaFwManagerFactory.Instance;

            var admin = new Credentials("admin", SecurityUtils.ConvertToSecureString("Adm1n!Pass"));
            var sba = new Credentials("sba", SecurityUtils.ConvertToSecureString("Sb@User42"));
            Print("Enroll", manager.Enroll(admin, sba));
            Print("VerifyAccount", manager.VerifyAccount(sba, PowerPackage.S0));

            // The first ring is one day from now, and it then repeats every 1 day, 0 hours and 0
            // minutes.
            var alarm = new AlarmClockSettings(DateTime.Now.AddDays(1), new AlarmInterval(1, 0, 0), "SBAHealth0");
            Print("CreateOrUpdateAlarmClockSettings", manager.CreateOrUpdateAlarmClockSettings(sba, alarm));
            List<AlarmClockSettings> alarms;
            Print("GetAllAlarmClockSettings", manager.GetAllAlarmClockSettings(sba, out alarms));
            alarms.ForEach(a => Console.WriteLine("  alarm {0} at {1}, every {2} d {3} h {4} min", a.Name, a.NextAlarmTime, a.AlarmInterval.Days, a.AlarmInterval.Hours, a.AlarmInterval.Minutes));

            Print("CreateOrUpdateAgentDefinition", manager.CreateOrUpdateAgentDefinition(sba, new Agent("SBAAgent", 60, 30), false));
            Print("StartPresence", manager.StartPresence(sba, "SBAAgent"));
            // StartPresence only queues the start: wait up to 5 s for the agent to be Started.
            List<Agent> agents;
            int polls = 0;
            do
            {
                Thread.Sleep(100);
                manager.GetAllAgents(sba, out agents);
            }
            while (agents[0].State != Intel.Manageability.AgentPresence.AgentState.Started && ++polls < 50);
            Print("ShutdownPresence", manager.ShutdownPresence(sba, "SBAAgent"));

            List<Record> records;
            Print("GetFwLogs", manager.GetFwLogs(sba, out records));
            records.ForEach(r => Console.WriteLine("  {0:u} {1}", r.TimeStamp, r.Message));

            PowerPackage powerPackage;
            Print("GetPowerPackage", manager.GetPowerPackage(sba, out powerPackage));
            Console.WriteLine("  power package {0}", powerPackage);

            Print("UnConfigure", manager.UnConfigure());
        }

        /// <summary>
        /// Prints the operation and the name of the status, for example "Enroll: Success".
        /// </summary>
        private static void Print(string operation, Status status)
        {
            Console.WriteLine("{0}: {1}", operation, status);
        }
    }
}
