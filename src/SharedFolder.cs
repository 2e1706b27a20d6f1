using System;

namespace Cyleno.Backup.PSDirectLib
{
    /// <summary>
    /// A connection to a UNC share made with given credentials; Dispose cancels it.
    /// </summary>
    internal class SharedFolder : IDisposable
    {
        private SharedFolder(string remotePath)
        {
            RemotePath = remotePath;
        }

        public string RemotePath { get; private set; }

        /// <summary>
        /// Connects the share. A failure throws that Win32 error's exception.
        /// </summary>
        public static SharedFolder Open(string remotePath, string userName, string password)
        {
            NativeMethods.NETRESOURCE resource = new NativeMethods.NETRESOURCE();
            resource.dwType = NativeMethods.RESOURCETYPE_DISK;
            resource.lpRemoteName = remotePath;

            int result = NativeMethods.WNetAddConnection2(resource, password, userName, 0);
            if (result != 0)
            {
                throw Win32ErrorExm.GetException((Win32Error)result);
            }

            return new SharedFolder(remotePath);
        }

        public void Dispose()
        {
            NativeMethods.WNetCancelConnection2(RemotePath, 0, true);
        }
    }
}
