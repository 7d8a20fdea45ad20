using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace Intel.SBA.Common.Unsafe
{
    /// <summary>
    /// Checks on secure strings that read their characters into unmanaged memory and wipe them after.
    /// </summary>
    public static class SecurityUtilsUnsafe
    {
        /// <summary>
        /// Shortest password the firmware takes.
        /// </summary>
        private const int MinPasswordLength = 8;

        /// <summary>
        /// Longest password the firmware takes.
        /// </summary>
        private const int MaxPasswordLength = 32;

        /// <summary>
        /// Characters the firmware refuses in a password.
        /// </summary>
        private static readonly char[] ForbiddenPasswordChars = { '"', ',', ':' };

        /// <summary>
        /// Compares two secure strings character by character.
        /// </summary>
        /// <param name="a">First secure string.</param>
        /// <param name="b">Second secure string.</param>
        /// <returns>True when both hold the same characters.</returns>
        public static bool SecureStringEqual(SecureString a, SecureString b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }

            IntPtr first = Marshal.SecureStringToGlobalAllocUnicode(a);
            IntPtr second = Marshal.SecureStringToGlobalAllocUnicode(b);
            try
            {
                for (int i = 0; i < a.Length; i++)
                {
                    if (Marshal.ReadInt16(first, i * 2) != Marshal.ReadInt16(second, i * 2))
                    {
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(first);
                Marshal.ZeroFreeGlobalAllocUnicode(second);
            }
        }

        /// <summary>
        /// Checks the firmware's strong password rule: 8 to 32 characters, with a digit, a
        /// lower-case letter, an upper-case letter and a non-alphanumeric character, and none of
        /// '"', ',' and ':'.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <returns>True when the password is strong.</returns>
        public static bool SecurePasswordCheck(SecureString password)
        {
            if (password.Length < MinPasswordLength || password.Length > MaxPasswordLength)
            {
                return false;
            }

            var chars = new char[password.Length];
            IntPtr unmanaged = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                Marshal.Copy(unmanaged, chars, 0, chars.Length);
                return chars.Any(Char.IsDigit)
                    && chars.Any(Char.IsLower)
                    && chars.Any(Char.IsUpper)
                    && chars.Any(c => !Char.IsLetterOrDigit(c))
                    && !chars.Any(c => ForbiddenPasswordChars.Contains(c));
            }
            finally
            {
                Array.Clear(chars, 0, chars.Length);
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }
    }
}
