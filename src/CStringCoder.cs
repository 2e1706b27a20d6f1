/*
 * Chooses between the machine-wide and the per-user string protection of ProtectedStorage.
 */
using System;
using System.Security.Cryptography;

namespace Cyleno.Backup.PSDirectLib
{
    public class CStringCoder
    {        
        public static string Code(string str, Boolean isLocalProtect)
        {
            if (isLocalProtect)
                return ProtectedStorage.PutLocalString(str);
            else
                return ProtectedStorage.PutUserString(str);
        }

        /// <summary>
        /// Never throws: a failure returns an empty string, the same result as empty input.
        /// </summary>
        public static string Decode(string encodedStr, Boolean isLocalProtect)
        {
            if (isLocalProtect)
                return ProtectedStorage.GetLocalStringNoThrow(encodedStr);
            else
                return ProtectedStorage.GetUserStringNoThrow(encodedStr);
        }
    }
}
