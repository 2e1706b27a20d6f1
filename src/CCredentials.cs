using System;

namespace Cyleno.Backup.PSDirectLib
{
    /// <summary>
    /// A user name and password. The password is kept in ProtectedStorage's in-memory store under
    /// a Guid of this instance's own, not in a field.
    /// </summary>
    public class CCredentials
    {
        private readonly Guid _passwordId = Guid.NewGuid();

        public CCredentials(string userName, string password)
        {
            UserName = userName;
            ProtectedStorage.SetPasswordInMemory(_passwordId, password);
        }

        public string UserName { get; private set; }

        /// <summary>
        /// Returns the password from the in-memory store.
        /// </summary>
        public string GetPassword()
        {
            return ProtectedStorage.FindPasswordInMemory(_passwordId);
        }
    }
}
