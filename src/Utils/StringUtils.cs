using System;

namespace Intel.SBA.Utils
{
    /// <summary>
    /// String helpers.
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// Gets a value indicating whether the string is null or empty.
        /// </summary>
        /// <param name="value">The string.</param>
        /// <returns>True when null or empty.</returns>
        public static bool IsNullOrEmpty(string value)
        {
            return String.IsNullOrEmpty(value);
        }
    }
}
