using System;
using System.Security;

namespace SynoLor
{
    /// <summary>
    /// A firmware account: user name and password.
    /// </summary>
    public class Credentials
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Credentials"/> class.
        /// </summary>
        /// <param name="user">User name.</param>
        /// <param name="password">Password.</param>
        public Credentials(string user, SecureString password)
        {
            this.User = user;
            this.Password = password;
        }

        /// <summary>
        /// User name.
        /// </summary>
        public string User { get; private set; }

        /// <summary>
        /// Password.
        /// </summary>
        public SecureString Password { get; private set; }

        /// <summary>
        /// Gets a value indicating whether both the user name and the password are given.
        /// </summary>
        public bool Ready
        {
            get { return !String.IsNullOrEmpty(this.User) && this.Password != null && this.Password.Length > 0; }
        }
    }
}
