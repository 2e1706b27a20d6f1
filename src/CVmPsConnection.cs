/*
 * Opens a named PowerShell session into a VM over a host-side CPSInvoker and runs commands either
 * in that session or directly on the host. The constructor creates the session on a background
 * thread with a timeout and proves it works with a probe command. Invoke(string) wraps script text
 * so it runs inside the session, found by name. Dispose removes the session, then disposes the
 * host invoker, which this object owns from construction on.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace Cyleno.Backup.PSDirectLib
{
    public class CVmPsConnection : IDisposable
    {
        string _vmId;
        CPSInvoker _hostPSInvoker = null;
        string _sessionName = null;
        static object _connectLocker = new object();
        /// <summary>
        /// Creation runs on a background thread so a hung attempt can be abandoned after
        /// ConnectionTimeoutSec; the static lock lets only one instance in the process wait on
        /// creation at a time.
        /// </summary>
        public CVmPsConnection(string vmId, CCredentials creds, CPSInvoker psInvoker)
        {
            Log.Message("Creating new VM PS connection: {0}", GetHashCode());
            try
            {
                _vmId = vmId;
                _hostPSInvoker = psInvoker;

                Exception createExc = null;
                Thread t = new Thread(() =>
                {
                    try
                    {
                        // The session gets a new GUID name, which Invoke(string) and
                        // CloseSessionSafely use to find it again.
                        _sessionName = Guid.NewGuid().ToString();
                        Command cmd = new Command("New-PSSession");
                        cmd.Parameters.Add("Name", _sessionName);
                        cmd.Parameters.Add("VmId", vmId);
                        cmd.Parameters.Add("Credential", CPSInvoker.ConvertCreds(creds));
                        _hostPSInvoker.InvokeScalar(cmd);
                        // Runs as a probe inside the new session and must return exactly one
                        // object, so a session that was created but cannot run commands fails
                        // here.
                        InvokeScalar("[System.IO.Path]::GetTempPath()");
                    }
                    catch (Exception e)
                    {
                        createExc = e;
                    }
                });
                // Lets the process exit even if a timed-out creation thread is still running.
                t.IsBackground = true;
                var timeout = TimeSpan.FromSeconds(CSettings.Instance.ConnectionTimeoutSec);
                lock (_connectLocker)
                {
                    t.Start();
                    if (!t.Join(timeout))
                        throw new Exception(String.Format("Failed to create VM connection. Timeout occurred: {0} sec", timeout.TotalSeconds));
                }
                if (createExc != null)
                {
                    Log.Exception(createExc, String.Format("Failed to create VM PS connection: {0}", GetHashCode()));
                    throw createExc;
                }

                Log.Message("New VM PS connection created: {0}", GetHashCode());
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // The passed-in invoker is disposed on any failure, so the caller must not use it
                // after this constructor throws.
                if (_hostPSInvoker != null)
                {
                    _hostPSInvoker.Dispose();
                }
                throw;
            }
        }

        public string VmPsSessionName
        {
            get
            {
                return _sessionName;
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so Dispose still goes on to dispose the host invoker.
        /// </summary>
        void CloseSessionSafely()
        {
            try
            {
                if (null != _hostPSInvoker)
                {
                    Command cmd = new Command(String.Format("Remove-PSSession -Name {0}", _sessionName), true);
                    _hostPSInvoker.Invoke(cmd);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failed to close session");
            }
        }

        public void Dispose()
        {
            CloseSessionSafely();

            if (null != _hostPSInvoker)
            {
                Log.Message("VM PS connection dispose: {0}", GetHashCode());
                _hostPSInvoker.Dispose();
                _hostPSInvoker = null;
            }
        }

        public CPSInvoker LocalInvoker
        {
            get { return _hostPSInvoker; }
        }

        /// <summary>
        /// Runs cmd directly on the host invoker, not inside the VM session.
        /// </summary>
        public Collection<PSObject> Invoke(Command cmd)
        {
            return InvokeCmdImpl(cmd);
        }

        /// <summary>
        /// Needs exactly one result; zero or more than one throws with the script text in the
        /// message.
        /// </summary>
        public PSObject InvokeScalar(string cmd)
        {
            var res = Invoke(cmd);
            if (res.Count == 0)
            {
                throw new Exception(String.Format("Unable to retrieve object. Query: [{0}]", cmd));
            }
            else if (res.Count > 1)
            {
                throw new Exception(String.Format("Too many objects were retrieved. Query: [{0}]", cmd));
            }
            else
            {
                return res[0];
            }
        }

        Collection<PSObject> InvokeCmdImpl(Command invokeCmd)
        {
            Command[] commands = new Command[] { invokeCmd };
            Log.Message("Invoke cmd ({0}): {1}", GetHashCode(), invokeCmd.CommandText);
            Collection<PSObject> results;
            try
            {
                results = _hostPSInvoker.Invoke(commands);
            }
            catch (Exception e)
            {
                Log.Message("Cmd completed with errors: {0}", e.Message);
                // The new exception carries the command text and the original message, and its
                // inner exception is the caught exception's own inner one.
                throw new Exception(String.Format("Failed to execute cmd in VM: {0}. {1}", invokeCmd.CommandText, e.Message), e.InnerException);
            }
            Log.Message("Command completed successfully");
            return results;
        }

        public Collection<PSObject> Invoke(string cmd)
        {
            // Doubled braces are literal: for cmd "Get-Date" the query is Invoke-Command -Session
            // (Get-PSSession -Name <session name>) -ScriptBlock {Get-Date}, run on the host as a
            // script.
            string query = String.Format("Invoke-Command -Session (Get-PSSession -Name {0}) -ScriptBlock {{{1}}}", _sessionName, cmd);
            Command invokeCmd = new Command(query, true);

            return InvokeCmdImpl(invokeCmd);
        }
    }
}
