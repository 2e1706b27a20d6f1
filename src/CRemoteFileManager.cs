/*
 * Moves files between this machine and a remote host through the host's ADMIN$ share, translating
 * between the share's paths and the matching paths on the host itself. Uploads land in a new
 * GUID-named folder under the share root, and callers get back the host-side path of the result.
 * Copy and folder-creation operations run through doAction, which retries after reopening the
 * share with the host name and credentials captured by the constructor. The connection object is
 * replaced on each reopen and released by Dispose.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;

namespace Cyleno.Backup.PSDirectLib
{
    public class CRemoteFileManager : IFileManager, IDisposable
    {
        /// <summary>
        /// Replaced whenever the connection is reopened; its RemotePath is the root from which all
        /// remote paths are built.
        /// </summary>
        private SharedFolder _sharedFolder;
        /// <summary>
        /// Path on the host that corresponds to the share root; the two path helpers rebase paths
        /// between this root and RemotePath.
        /// </summary>
        private string _shareLocalPath;
        private Action _reconnectAction;

        public CRemoteFileManager(string hostName, CCredentials creds, string shareLocalPath)
        {
            createSharedFolderConnection(hostName, creds);
            _shareLocalPath = shareLocalPath;
            // Captures the same host and credentials so that doAction can reopen the share after a
            // failure.
            _reconnectAction = delegate () { createSharedFolderConnection(hostName, creds); };
        }

        /// <summary>
        /// Keeps everything after the first '$' and roots it at _shareLocalPath. Example:
        /// \\srv\ADMIN$\1a2b\disk.vhdx with a local root of C:\Windows gives
        /// C:\Windows\1a2b\disk.vhdx. A path with no '$' throws.
        /// </summary>
        string getLocalPathFromRemote(string remotePath)
        {            
            int adminStrLen = remotePath.IndexOf('$');
            if (adminStrLen < 0)
            {
                throw new Exception("Unable get local path from remote: invalid remote path");
            }

            return Path.Combine(_shareLocalPath, remotePath.Substring(adminStrLen + 1).TrimStart(new char[] { '\\' }));
        }

        string getRemotePathFromLocal(string localPath)
        {
            // The root may match anywhere in localPath, but its length is always cut from the
            // start, so paths are expected to begin with the root. The match is case-sensitive.
            int sharedRootPathIndex = localPath.IndexOf(_shareLocalPath);
            if (sharedRootPathIndex < 0)
            {
                throw new Exception("Unable get remote path from local: invalid local path");
            }

            return Path.Combine(_sharedFolder.RemotePath, localPath.Substring(_shareLocalPath.Length).TrimStart(new char[] { '\\' }));
        }

        /// <summary>
        /// The GUID folder keeps uploads that share a file name apart. Folder creation and the copy
        /// are retried together, and the copy overwrites an existing target. Returns the host-side
        /// path, e.g. C:\Windows\{guid}\file.ext for a local root of C:\Windows.
        /// </summary>
        public string CopyFileToHost(string src)
        {            
            string dstFileName = Path.GetFileName(src);
            string rootRemotePath =  _sharedFolder.RemotePath;            
            Guid newGuid = Guid.NewGuid();
            string dirPath = Path.Combine(rootRemotePath, newGuid.ToString());            
            string fullPathTrg = Path.Combine(dirPath, dstFileName);

            Log.Message("Copying file to host. Src: [{0}], trg:[{1}]", src, fullPathTrg);
            doAction(() =>
            {                
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                CopyFile(src, fullPathTrg);
            });

            return getLocalPathFromRemote(fullPathTrg);
        }
        
        /// <summary>
        /// src is a host-side path that is rebased onto the share before copying; dst is
        /// overwritten if it exists.
        /// </summary>
        public void CopyFileFromHost(string src, string dst)
        {
            var realSrc = getRemotePathFromLocal(src);
            Log.Message("Copying file from host. Src: [{0}], trg:[{1}]", realSrc, dst);
            doAction(() =>
            {
                File.Copy(realSrc, dst, true);
            });
        }

        /// <summary>
        /// Creates a fresh GUID folder on the host and returns the host-side path that a file of
        /// this name would have there; the file itself is not created.
        /// </summary>
        public string GetRealPath(string path)
        {
            string fileName = Path.GetFileName(path);            
            string dirPath = Path.Combine(_sharedFolder.RemotePath, Guid.NewGuid().ToString());
            string fullPath = Path.Combine(dirPath, fileName);

            doAction(() =>
            {
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
            });

            return getLocalPathFromRemote(fullPath);
        }

        /// <summary>
        /// Takes a host-side path. Files directly in the folder first have their attributes reset
        /// to Normal and are deleted, with any error in that phase ignored. The recursive delete
        /// that follows is not retried and throws on failure.
        /// </summary>
        public void DeleteFolder(string path)
        {
            string remotePath = getRemotePathFromLocal(path);
            try
            {
                string[] files = System.IO.Directory.GetFiles(remotePath);
                foreach (string f in files)
                {
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                }
            }
            catch { }

            Directory.Delete(remotePath, true);
        }

        private static void CopyFile(string source, string target)
        {            
            // A false return is turned into a typed .NET exception built from the thread's last
            // Win32 error.
            if (!NativeMethods.CopyFile(source, target, false))
            {
                throw GetExceptionFromWin32Error();
            }                        
        }

        /// <summary>
        /// Reads the last Win32 error, so it must run right after the failing native call. Common
        /// codes map to the matching .NET exception type, and anything else becomes an IOException
        /// carrying the error as its HResult.
        /// </summary>
        public static Exception GetExceptionFromWin32Error()
        {            
            var error = NativeMethods.GetLastError();
            string message = Win32ErrorExm.GetException(error).Message;

            switch (error)
            {
                case Win32Error.ERROR_FILE_NOT_FOUND:
                    return new FileNotFoundException(message);

                case Win32Error.ERROR_PATH_NOT_FOUND:
                    return new DirectoryNotFoundException(message);

                case Win32Error.ERROR_ACCESS_DENIED:
                    return new UnauthorizedAccessException(message);

                case Win32Error.ERROR_FILENAME_EXCED_RANGE:
                    return new PathTooLongException(message);

                case Win32Error.ERROR_INVALID_DRIVE:
                    return new DriveNotFoundException(message);

                case Win32Error.ERROR_OPERATION_ABORTED:
                    return new OperationCanceledException(message);

                case Win32Error.ERROR_INVALID_NAME:
                    return new ArgumentException(message);

                default:
                    return new IOException(message, Win32ErrorExm.MakeHResult(error));

            }            
        }

        /// <summary>
        /// Runs the action up to 11 times, because retry is compared with 10 after each failure,
        /// taking the values 0 through 10. Each failure is logged and followed by a one-second
        /// pause and a reopen of the share, even after the last attempt; the last exception is then
        /// rethrown. An exception from the reopen itself escapes at once and ends the retries.
        /// </summary>
        private void doAction (Action action)
        {
            int retry = 0;
            bool success = false;
            Exception excp = null;

            do
            {
                try
                {
                    action();
                    success = true;
                }
                catch (Exception ex)
                {
                    excp = ex;
                    Log.Exception(ex, String.Format("File manager failed to perform action. Attempt {0} of {1}", retry, 10));
                    Thread.Sleep(1000);
                    _reconnectAction();
                }
                if (success)
                {
                    break;
                }
            }
            while (retry++ < 10);

            if (!success && excp != null)
            {
                throw excp;
            }
        }

        /// <summary>
        /// Releases any current connection before opening ADMIN$ on the host, and wraps any failure
        /// in an Exception that names the admin share connection.
        /// </summary>
        private void createSharedFolderConnection(string hostName, CCredentials creds)
        {
            try
            {
                if (_sharedFolder != null)
                {
                    safelyDisposeSharedFolder();
                }

                _sharedFolder = SharedFolder.Open(String.Format("\\\\{0}\\ADMIN$", hostName),
                        creds.UserName, creds.GetPassword());
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to create admin shared folder connection", ex);
            }
        }

        public void Dispose()
        {
            safelyDisposeSharedFolder();
        }

        /// <summary>
        /// Nulls the field only after Dispose succeeds; a failure is logged rather than thrown, so
        /// Dispose and reconnects carry on.
        /// </summary>
        private void safelyDisposeSharedFolder()
        {
            try
            {
                if (_sharedFolder != null)
                {
                    _sharedFolder.Dispose();
                    _sharedFolder = null;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed to dispose shared folder");
            }
        }
    }
}
