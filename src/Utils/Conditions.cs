using System;

namespace Intel.SBA.Utils
{
    /// <summary>
    /// Conditions under which the product may run.
    /// </summary>
    public static class Conditions
    {
        /// <summary>
        /// The product expires with the first year in which it can no longer set an alarm.
        /// </summary>
        private static readonly DateTime ExpiryDate = new DateTime(2038, 1, 1);

        /// <summary>
        /// Gets a value indicating whether the product has expired.
        /// </summary>
        /// <returns>True from 1 January 2038 on.</returns>
        public static bool IsExpired()
        {
            return DateTime.Now >= ExpiryDate;
        }
    }
}
