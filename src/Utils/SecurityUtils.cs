using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Intel.SBA.Utils
{
    /// <summary>
    /// Conversions between strings and secure strings.
    /// </summary>
    public static class SecurityUtils
    {
        /// <summary>
        /// Copies a string into a read-only secure string.
        /// </summary>
        /// <param name="value">The string.</param>
        /// <returns>The secure string.</returns>
        public static SecureString ConvertToSecureString(string value)
        {
            var secure = new SecureString();
            foreach (char c in value)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Reads a secure string back into a string.
        /// </summary>
        /// <param name="value">The secure string.</param>
        /// <returns>The string.</returns>
        public static string ConvertToString(SecureString value)
        {
            IntPtr unmanaged = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(unmanaged);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }
    }
}
