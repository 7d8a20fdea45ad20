using System;
using System.Diagnostics;

namespace Intel.SBA.Utils
{
    /// <summary>
    /// Writes the library's log through System.Diagnostics.Trace; the calling program attaches the
    /// listeners.
    /// </summary>
    public class SbaLogger
    {
        private static readonly SbaLogger instance = new SbaLogger();

        private SbaLogger()
        {
        }

        /// <summary>
        /// The one logger of the process.
        /// </summary>
        public static SbaLogger Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Logs an information message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Info(string message)
        {
            Trace.TraceInformation(message);
        }

        /// <summary>
        /// Logs a message meant for the support team.
        /// </summary>
        /// <param name="message">The message.</param>
        public void SupportInfo(string message)
        {
            Trace.WriteLine(message, "SupportInfo");
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Error(string message)
        {
            Trace.TraceError(message);
        }

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public void Error(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }
    }
}
