/*
 * Implements IVmConnection by running each guest operation through a CGuestOperations object. That
 * object is built over a PowerShell session into the VM, reached either from this machine or from
 * a remote host. Connect and ConnectByHost store a connect delegate and run it. Every later
 * operation goes through doInvoke, which runs the call on a separate thread under a shared lock
 * and tries it up to seven times, tearing down and rebuilding the connection between attempts.
 * Dispose nulls the guest operations object, so the next operation reconnects with the stored
 * delegate. File copies also go through a file manager that stages files on the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace Cyleno.Backup.PSDirectLib
{
    /// <summary>
    /// The shared state is the connect delegate, the guest operations object and the file manager;
    /// only calls made through doInvoke are serialized by _locker.
    /// </summary>
    [Guid("D1168461-2349-43C4-8C57-9D355A88BCB2")]
    public class CVmGuestConnection : IVmConnection, IDisposable
    {
        /// <summary>
        /// Bounds both the attempts per operation in doInvokeImpl and the connect attempts in
        /// ConnectWithRetries; with 7 and the 3000 ms delay, a connect that keeps failing sleeps
        /// six times, 18 seconds in all, before its last error is rethrown.
        /// </summary>
        private const int MAX_OP_COUNT = 7;
        private const int OP_ATTEMPTS_DELAY_MS = 3000;
        /// <summary>
        /// Taken by doInvoke's worker thread around doInvokeImpl, so operations from different
        /// callers, and the reconnects they trigger, do not overlap.
        /// </summary>
        private object _locker = new object();

        private CGuestOperations _guestOp;
        /// <summary>
        /// Set by createConnection and rerun by ConnectWithRetries on every reconnect, so it keeps
        /// the VM id and the guest and host credentials of the last Connect or ConnectByHost call.
        /// </summary>
        private Action _connectAction;
        /// <summary>
        /// CNullFileManager for a local host, CRemoteFileManager for a remote one; the copy methods
        /// use it outside doInvoke, so those steps are neither locked nor retried.
        /// </summary>
        private IFileManager _fileManager;

        public void Connect(string vmId, string userName, string pass)
        {
            createConnection(vmId, userName, pass);
        }

        public void ConnectByHost(string vmId, string userName, string pass, string hostName, string hostUser, string hostPass)
        {
            CCredentials hostCreds = new CCredentials(hostUser, hostPass);
            createConnection(vmId, userName, pass, hostName, hostCreds);
        }

        private void createConnection(string vmId, string userName, string pass, string hostName = null, CCredentials hostCreds = null)
        {
            // Checked once per connect call, before any retries, so a missing or old PowerShell
            // fails at once rather than after seven attempts.
            if (!isPowerShellOfValidVersion())
                throw new Exception("PowerShell 2.0 or later is required.");

            // Assigns the fields directly rather than returning objects, so ConnectWithRetries can
            // run it again after Dispose has cleared them.
            _connectAction = delegate
            {
                CPSInvoker hostPSInvoker = null;
                try
                {
                    if (string.IsNullOrEmpty(hostName))
                    {
                        // A null or empty host name means the VM runs on this machine, and the
                        // host invoker is a local runspace with the default session state.
                        hostPSInvoker = CPSInvoker.ConnectLocal(() => RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault()));
                        _fileManager = new CNullFileManager();
                    }
                    else
                    {
                        hostPSInvoker = CPSInvoker.ConnectRemote(hostName, hostCreds, true);
                        // Reads the host's systemroot through the remote invoker, because the
                        // remote file manager needs it to stage files on that host.
                        string sysRootInHost = hostPSInvoker.InvokeScalar(new Command("[System.Environment]::GetEnvironmentVariable('systemroot')", true)).ToString();
                        _fileManager = new CRemoteFileManager(hostName, hostCreds, sysRootInHost);
                    }

                    CCredentials guestCreds = new CCredentials(userName, pass);
                    // CVmPsConnection opens the session into the VM over the host invoker and
                    // disposes that invoker itself if it fails.
                    CVmPsConnection vmPSConnection = new CVmPsConnection(vmId, guestCreds, hostPSInvoker);
                    _guestOp = new CGuestOperations(vmPSConnection);
                }
                catch (Exception)
                {
                    // Releases what this attempt created before rethrowing, so the next attempt in
                    // ConnectWithRetries starts from scratch.
                    if (hostPSInvoker != null)
                        hostPSInvoker.Dispose();
                    if (_fileManager != null)
                        _fileManager.Dispose();
                    throw;
                }
            };

            // Connects right away; if the last attempt fails, the exception reaches the caller and
            // no connection is left.
            ConnectWithRetries();
        }

        public void Disconnect()
        {
            Dispose();
        }

        /// <summary>
        /// Nulls each field after disposing it, because doInvokeImpl treats a null _guestOp as the
        /// sign to reconnect and the retry loops call this between attempts.
        /// </summary>
        public void Dispose()
        {
            if (_guestOp != null)
            {
                _guestOp.Dispose();
                _guestOp = null;
            }

            if (_fileManager != null)
            {
                _fileManager.Dispose();
                _fileManager = null;
            }
        }

        /// <summary>
        /// Adapts a void operation to the generic overload by returning true.
        /// </summary>
        void doInvoke(Action action)
        {
            doInvoke(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Runs the action on a new thread and blocks the caller in Join until it ends; the result
        /// and any exception come back through captured locals, and an exception is logged and
        /// rethrown on the calling thread.
        /// </summary>
        T doInvoke<T>(Func<T> action)
        {
            T res = default(T);
            Exception invokeExc = null;

            Thread invokeThread = new Thread(() =>
            {
                try
                {
                    lock (_locker)
                    {
                        res = doInvokeImpl(action);
                    }
                }
                catch (Exception e)
                {
                    invokeExc = e;
                }
            });

            invokeThread.Start();
            invokeThread.Join();

            if (invokeExc != null)
            {
                Log.Exception(invokeExc, "Failed to invoke action");
                throw invokeExc;
            }
   

            return res;
        }

        /// <summary>
        /// A null _guestOp, as after Disconnect or a failed reconnect, triggers a fresh connect
        /// here, so Connect or ConnectByHost must already have set _connectAction.
        /// </summary>
        T doInvokeImpl<T>(Func<T> action)
        {
            if (_guestOp == null)
            {
                Dispose();  // reset all data structures if they haven't been closed correctly
                ConnectWithRetries();
            }
            int opCount = 0;
            Exception lastopExc = null;
            // opCount is 1 to 7 inside the loop, so the action runs at most seven times; after a
            // failure on attempt 7 there is no wait or reconnect and the loop ends.
            while (opCount++ < MAX_OP_COUNT)
            {
                try
                {
                    T res = action();
                    Log.Message("Invoke res: {0}", res);
                    return res;
                }
                catch (Exception e)
                {
                    // Keeps the first failure, not the latest, as the one reported to the caller.
                    if (lastopExc == null)
                    {
                        lastopExc = e;
                    }
                    Log.Exception(e, "Failed to perform action");
                    Log.Message("Failed to perform action: {0}. Attempt {1} of {2}", e.Message, opCount, MAX_OP_COUNT);
                    if (opCount < MAX_OP_COUNT)
                    {
                        // Drops the session, waits 3000 ms and reconnects; for example, an action
                        // that fails twice and then succeeds spends 6 seconds sleeping plus
                        // reconnect time, and a reconnect that fails on all its own attempts ends
                        // the operation with the first error.
                        Dispose();
                        Thread.Sleep(OP_ATTEMPTS_DELAY_MS);
                        if (!SafelyConnectWithRetries())
                            throw lastopExc;
                    }
                }
            }
            if (lastopExc != null)
                throw lastopExc;
            throw new Exception("Unable to perform VM guest action");
        }

        /// <summary>
        /// Reads PowerShellVersion from the registry and parses only its first character: "2.0"
        /// gives 2 and passes, and "1.0" gives 1 and fails, as does a missing key, an empty value
        /// or a non-digit first character.
        /// </summary>
        static private bool isPowerShellOfValidVersion()
        {
            using RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine");
            if (null == rk)
                return false;
            String verStr = (String)rk.GetValue("PowerShellVersion", String.Empty);
            int verNumber = 0;
            if (!String.IsNullOrEmpty(verStr))
            {
                if (Int32.TryParse(verStr[0].ToString(), out verNumber))
                    return (verNumber > 1);
            }
            return false;
        }

        public string GetTempFileNameInGuest()
        {
            return doInvoke(() => _guestOp.GetTempFileNameInGuest());
        }

        public string GetTempFileFolderInGuest()
        {
            return doInvoke(() => _guestOp.GetTempFileFolderInGuest());
        }

        /// <summary>
        /// Stages strSrc on the host, copies it into the guest under doInvoke, then always deletes
        /// the folder holding the staged copy; only the guest step is retried.
        /// </summary>
        public void CopyFileFromHostToGuest(string strSrc, string strDst)
        {
            // copy the file to be transferred to the VM host
            string fileInHost = string.Empty;
            try
            {
                fileInHost = _fileManager.CopyFileToHost(strSrc);
                doInvoke(() => _guestOp.CopyFileFromHostToGuest(fileInHost, strDst));
            }
            finally
            {
                // An empty path means staging threw before it returned, so there is nothing to
                // delete.
                if (!string.IsNullOrEmpty(fileInHost))
                    _fileManager.DeleteFolder(Path.GetDirectoryName(fileInHost));
            }
        }

        /// <summary>
        /// The guest copy writes to the host path from GetRealPath, CopyFileFromHost then copies it
        /// on to strDst, and the folder containing that host path is deleted even when a step
        /// fails.
        /// </summary>
        public void CopyFileFromGuestToHost(string strSrc, string strDst)
        {
            string fileInHost = string.Empty;
            try
            {
                fileInHost = _fileManager.GetRealPath(strDst);
                doInvoke(() => _guestOp.CopyFileFromGuestToHost(strSrc, fileInHost));
                _fileManager.CopyFileFromHost(fileInHost, strDst);
            }
            finally
            {
                if (!string.IsNullOrEmpty(fileInHost))
                    _fileManager.DeleteFolder(Path.GetDirectoryName(fileInHost));
            }
        }

        public void RenameFileInGuest(string strSrc, string strDst)
        {
            doInvoke(() => _guestOp.RenameFileInGuest(strSrc, strDst));
        }

        public void DeleteFileInGuest(string strFileName)
        {
            doInvoke(() => _guestOp.DeleteFileInGuest(strFileName));
        }

        public int RunProgramInGuest(string strProgPath, string strArgs, int timeoutMs)
        {
            return doInvoke(() => _guestOp.RunProgramInGuest(strProgPath, strArgs, timeoutMs));
        }

        public void DeleteDirectoryInGuest(string strFolder)
        {
            doInvoke(() => _guestOp.DeleteDirectoryInGuest(strFolder));
        }

        public void CreateDirectoryInGuest(string strFolder)
        {
            doInvoke(() => _guestOp.CreateDirectoryInGuest(strFolder));
        }

        /// <summary>
        /// The guest call fills the list inside doInvoke, and the list is copied to the out array
        /// only after doInvoke returns.
        /// </summary>
        public void ListDirectoryInGuest(string strFolder, out string[] vecFiles)
        {
            List<string> listFiles = new List<string>();
            doInvoke(() => _guestOp.ListDirectoryInGuest(strFolder, listFiles));
            vecFiles = listFiles.ToArray();
        }

        public bool DirectoryExistsInGuest(string strFolder)
        {
            return doInvoke(() => _guestOp.DirectoryExistsInGuest(strFolder));
        }

        public bool FileExistsInGuest(string strFileName)
        {
            return doInvoke(() => _guestOp.FileExistsInGuest(strFileName));
        }

        /// <summary>
        /// Runs _connectAction up to seven times, disposing partial state and sleeping 3000 ms
        /// after each failure except the last, which is rethrown.
        /// </summary>
        void ConnectWithRetries()
        {
            int reconnectCount = 0;
            while (reconnectCount++ < MAX_OP_COUNT)
            {
                try
                {
                    _connectAction();
                    break;
                }
                catch (Exception e)
                {
                    Log.Message("Failed to connect: {0}. Attempt {1} of {2}", e.Message, reconnectCount, MAX_OP_COUNT);
                    if (reconnectCount < MAX_OP_COUNT)
                    {
                        Dispose();
                        Thread.Sleep(OP_ATTEMPTS_DELAY_MS);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Used between operation attempts: a connect that fails on every try is logged and
        /// reported as false instead of thrown.
        /// </summary>
        bool SafelyConnectWithRetries()
        {
            try
            {
                ConnectWithRetries();
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failed to safely connect");
            }
            return false;
        }
    };
}
