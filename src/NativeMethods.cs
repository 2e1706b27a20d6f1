/*
 * Declares the P/Invoke entry points for copying a file and for adding and cancelling a network
 * connection, plus the NETRESOURCE layout the connection call takes. Only CopyFile sets the last
 * error, so GetLastError is meaningful after it; the WNet calls return their error code directly.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyleno.Backup.PSDirectLib
{
    /// <summary>
    /// The kernel32 and mpr calls that the file manager and SharedFolder use.
    /// </summary>
    internal static class NativeMethods
    {
        public const int RESOURCETYPE_DISK = 1;

        /// <summary>
        /// Sequential Unicode layout keeps the fields in declaration order with wide strings, and
        /// as a class it is passed to WNetAddConnection2 by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// <summary>
        /// With bFailIfExists true the copy fails instead of overwriting an existing target.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CopyFile(string lpExistingFileName, string lpNewFileName, [MarshalAs(UnmanagedType.Bool)] bool bFailIfExists);

        /// <summary>
        /// There is no SetLastError here; the error comes back as the return value, which is how
        /// SharedFolder reads it.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern int WNetAddConnection2(NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern int WNetCancelConnection2(string lpName, int dwFlags, [MarshalAs(UnmanagedType.Bool)] bool fForce);

        /// <summary>
        /// Gives the error that the last P/Invoke call set.
        /// </summary>
        public static Win32Error GetLastError()
        {
            // Codes outside the enum still cast, just without a name.
            return (Win32Error)Marshal.GetLastWin32Error();
        }
    }
}
