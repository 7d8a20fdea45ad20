using System;
using System.Threading;

using SynoLor;

namespace Intel.SBA.Utils
{
    /// <summary>
    /// Runs firmware operations again while they fail.
    /// </summary>
    public static class FwOperationRetryer
    {
        /// <summary>
        /// Runs the operation until it succeeds or has run the given number of times, waiting
        /// between two runs but not after the last.
        /// </summary>
        /// <param name="operationName">Name of the operation, for the log.</param>
        /// <param name="fwOperation">The operation.</param>
        /// <param name="waitBetweenRetries">Wait between two runs.</param>
        /// <param name="numOfRetries">Most runs.</param>
        /// <param name="logger">Logs each failure.</param>
        /// <returns>The status of the last run.</returns>
        public static Status RetryIfFail(string operationName, Func<Status> fwOperation, TimeSpan waitBetweenRetries, int numOfRetries, SbaLogger logger)
        {
            Status st = Status.Success;
            for (int run = 1; run <= numOfRetries; run++)
            {
                st = fwOperation();
                if (st == Status.Success)
                {
                    break;
                }

                logger.Error(String.Format("{0} failed with {1} (run {2} of {3})", operationName, st, run, numOfRetries));
                if (run < numOfRetries)
                {
                    Thread.Sleep(waitBetweenRetries);
                }
            }
            return st;
        }
    }
}
