// Stand-in for Intel.Manageability.ACL: the digest users of the in-memory firmware (Manageability.cs).
using System;
using System.Collections.Generic;
using System.Security;

using Intel.Manageability.Exceptions;

namespace Intel.Manageability.ACL
{
    public enum Realm
    {
        Ii,
        Ren,
        Ha,
        AgentPresence,
        Event,
        Sh,
        Alarm
    }

    public enum AccessPermission
    {
        NoAccess
    }

    public class DigestEntry
    {
        public DigestEntry(string userName, SecureString password, List<Realm> realms, AccessPermission access)
        {
            this.UserName = userName;
            this.Password = password;
            this.Realms = realms;
        }

        public List<Realm> Realms { get; private set; }

        internal string UserName { get; private set; }

        internal SecureString Password { get; private set; }
    }

    public class AclFeature
    {
        private readonly ConnectionInfoEX connection;

        internal AclFeature(ConnectionInfoEX connection)
        {
            this.connection = connection;
        }

        public void CreateOrUpdateDigestUser(DigestEntry entry)
        {
            Firmware.Run(this.connection, () =>
            {
                Firmware.DigestUsers.RemoveAll(user => user.UserName == entry.UserName);
                Firmware.DigestUsers.Add(entry);
            });
        }

        public DigestEntry GetDigestUser(string userName)
        {
            return Firmware.Run(this.connection, () =>
            {
                DigestEntry entry = Firmware.DigestUsers.Find(user => user.UserName == userName);
                if (entry == null)
                {
                    throw new ManageabilityException("No digest user is named " + userName);
                }
                return entry;
            });
        }
    }
}
