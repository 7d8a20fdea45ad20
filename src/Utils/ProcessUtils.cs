using System;

namespace Intel.SBA.Utils
{
    /// <summary>
    /// Facts about the running process.
    /// </summary>
    public static class ProcessUtils
    {
        /// <summary>
        /// Gets a value indicating whether the process runs elevated (root here).
        /// </summary>
        public static bool IsUserAdmin
        {
            get { return Environment.IsPrivilegedProcess; }
        }
    }
}
