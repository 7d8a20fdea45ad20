using AclRealm = Intel.Manageability.ACL.Realm;

namespace SynoLor
{
    /// <summary>
    /// A firmware access realm that the SBA account needs.
    /// </summary>
    public class Realm
    {
        private readonly string name;

        private Realm(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Converts a firmware realm, keeping its name.
        /// </summary>
        /// <param name="realm">Firmware realm.</param>
        /// <returns>The realm.</returns>
        public static implicit operator Realm(AclRealm realm)
        {
            return new Realm(realm.ToString());
        }

        /// <summary>
        /// Gets the name of the realm.
        /// </summary>
        /// <returns>The name.</returns>
        public override string ToString()
        {
            return this.name;
        }
    }
}
