/*
 * Defines the contract for connecting to a VM guest, either locally or through a named host with
 * separate host credentials, disconnecting, and working with files, directories and programs
 * inside the guest.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyleno.Backup.PSDirectLib
{
    [Guid("337FF7F4-AA7C-4F91-A004-E7EC09C7DCB4")]
    public interface IVmConnection
    {
        void Connect(string vmId, string userName, string pass);
        void ConnectByHost(string vmId, string userName, string pass, string hostName, string hostUser, string HostPass);
        void Disconnect();
        string GetTempFileNameInGuest();
        string GetTempFileFolderInGuest();
        void CopyFileFromHostToGuest(string strSrc, string strDst);
        void CopyFileFromGuestToHost(string strSrc, string strDst);
        void RenameFileInGuest(string strSrc, string strDst);
        void DeleteFileInGuest(string strFileName);
        int RunProgramInGuest(string strProgPath, string strArgs, int timeoutMs);
        void DeleteDirectoryInGuest(string strFolder);
        void CreateDirectoryInGuest(string strFolder);
        /// <summary>
        /// Returns the listing through an out array rather than a return value.
        /// </summary>
        void ListDirectoryInGuest(string strFolder, out string[] vecFiles);
        bool DirectoryExistsInGuest(string strFolder);
        bool FileExistsInGuest(string strFileName);
    }
}
