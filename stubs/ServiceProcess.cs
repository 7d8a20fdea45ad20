// Stand-in for System.ServiceProcess.ServiceController, which answers only on Windows: an
// in-memory table of installed services. By default the firmware's LMS service is installed and
// running.
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        /// <summary>
        /// Only Running exists here; the .NET enum also defines Stopped, Paused and four pending
        /// states.
        /// </summary>
        Running = 4
    }

    /// <summary>
    /// One service, by name; it need not be installed.
    /// </summary>
    public class ServiceController
    {
        private static readonly Dictionary<string, ServiceControllerStatus> installed =
            new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        static ServiceController()
        {
            Reset();
        }

        public ServiceController(string name)
        {
            this.ServiceName = name;
        }

        public string ServiceName { get; private set; }

        /// <summary>
        /// The status is read afresh on each get; the .NET class caches it until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                lock (installed)
                {
                    ServiceControllerStatus status;
                    if (!installed.TryGetValue(this.ServiceName, out status))
                    {
                        throw new InvalidOperationException("Service " + this.ServiceName + " was not found on computer '.'.");
                    }
                    return status;
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            lock (installed)
            {
                return installed.Keys.Select(name => new ServiceController(name)).ToArray();
            }
        }

        internal static void Reset()
        {
            lock (installed)
            {
                installed.Clear();
                installed["LMS"] = ServiceControllerStatus.Running;
            }
        }

        internal static void Uninstall(string name)
        {
            lock (installed)
            {
                installed.Remove(name);
            }
        }
    }
}
