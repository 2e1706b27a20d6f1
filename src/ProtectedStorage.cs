/*
 * Stores strings encrypted with Windows DPAPI as Base64 text, in machine or current-user scope,
 * and keeps a process-wide in-memory password table keyed by Guid.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace Cyleno.Backup.PSDirectLib
{
    public static class ProtectedStorage
    {
        /// <summary>
        /// Lives for the whole process, and no member removes entries.
        /// </summary>
        static Dictionary<Guid, string> m_memoryPaswords = new Dictionary<Guid, string>();

        public static string FindPasswordInMemory(Guid guid)
        {
            if (m_memoryPaswords.ContainsKey(guid))
            {
                return m_memoryPaswords[guid];
            }

            return null;
        }

        /// <summary>
        /// Adds the password, or overwrites the one already stored for that Guid.
        /// </summary>
        public static void SetPasswordInMemory(Guid guid, string pass)
        {
            if (!m_memoryPaswords.ContainsKey(guid))
            {
                m_memoryPaswords.Add(guid, pass);
            }
            else
            {
                m_memoryPaswords[guid] = pass;
            }
        }

        /// <summary>
        /// The UTF-8 bytes are protected in LocalMachine scope with no extra entropy, so any
        /// account on this machine can decrypt them, but another machine cannot.
        /// </summary>
        public static string PutLocalString(string str)
        {
            byte[] protData = Encoding.UTF8.GetBytes(str);
            byte[] encData = ProtectedData.Protect(protData, null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encData);
        }

        /// <summary>
        /// Null or empty input yields an empty string; invalid Base64 or data that fails to decrypt
        /// throws.
        /// </summary>
        public static string GetLocalString(string encrypted)
        {
            if (String.IsNullOrEmpty(encrypted))
            {
                return string.Empty;
            }

            byte[] encData = Convert.FromBase64String(encrypted);
            byte[] protData = ProtectedData.Unprotect(encData, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(protData);
        }

        /// <summary>
        /// In CurrentUser scope, only the same user account can decrypt the result.
        /// </summary>
        public static string PutUserString(string str)
        {
            byte[] protData = Encoding.UTF8.GetBytes(str);
            byte[] encData = ProtectedData.Protect(protData, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encData);
        }

        public static string GetUserString(string encrypted)
        {
            if (String.IsNullOrEmpty(encrypted))
            {
                return string.Empty;
            }

            byte[] encData = Convert.FromBase64String(encrypted);
            byte[] protData = ProtectedData.Unprotect(encData, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(protData);
        }

        /// <summary>
        /// Turns any failure into an empty string, which callers cannot tell apart from empty
        /// input.
        /// </summary>
        public static string GetUserStringNoThrow(string encrypted)
        {
            try
            {
                return GetUserString(encrypted);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string GetLocalStringNoThrow(string encrypted)
        {
            try
            {
                return GetLocalString(encrypted);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
