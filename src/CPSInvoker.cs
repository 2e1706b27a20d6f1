/*
 * Runs PowerShell commands and scripts against either a local runspace or a remote one reached
 * over WinRM, with single-result helpers and error translation on top. The factory methods pass
 * the private constructor a delegate that builds a fresh runspace. Reconnect, which is also
 * public, calls that delegate to replace the current runspace and raises events before and after.
 * Command objects run in a pipeline on the runspace in both modes, while plain script strings go
 * through a RunspaceInvoke that is created only for local runspaces. Every execution passes
 * through one locked wrapper that turns any failure into a single exception carrying the original
 * as its inner exception.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Linq;
using System.Collections.Generic;

namespace Cyleno.Backup.PSDirectLib
{
    public class CPSInvoker : IPSCommandInvoker, IDisposable
    {
        /// <summary>
        /// Replaced on every Reconnect; command pipelines are created on it.
        /// </summary>
        private Runspace _runspace;
        /// <summary>
        /// Set only for local connections; script-string invocation depends on it, which is why
        /// remote invokers refuse script strings.
        /// </summary>
        private RunspaceInvoke _invoke;
        /// <summary>
        /// Called by each Reconnect to produce a new runspace, which Reconnect then opens itself.
        /// </summary>
        private Func<Runspace> _initializeRunspace;
        private bool _isRemote;
        /// <summary>
        /// Serializes every call that passes through Invoke&lt;T&gt;, so only one pipeline or
        /// script runs at a time on this instance.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Raised at the start of Reconnect, while the old runspace still exists and before it is
        /// disposed.
        /// </summary>
        public event EventHandler<EventArgs> BeforeReconnect;

        /// <summary>
        /// Raised only after the new runspace has opened; if creating or opening it throws, this
        /// event is not raised.
        /// </summary>
        public event EventHandler<EventArgs> AfterReconnect;                

        /// <summary>
        /// The optional TrustedHosts step runs before any connection. The returned invoker's
        /// delegate builds new connection info on each Reconnect, so the credentials are converted
        /// again every time.
        /// </summary>
        public static CPSInvoker ConnectRemote(string serverName, CCredentials creds, bool addServerToTrustedHosts)
        {
            if (addServerToTrustedHosts)
            {
                AddServerToTrustedHosts(serverName);
            }

            return new CPSInvoker(isRemote: true, initializeRunspace: () =>
            {
                // 5985 is the standard WinRM HTTP port, which matches the false useSsl argument
                // below.
                int port = 5985;
                string shellUri = "http://schemas.microsoft.com/powershell/Microsoft.PowerShell";
                string appName = "/wsman";             
          
                WSManConnectionInfo connectionInfo = new WSManConnectionInfo(false, serverName, port, appName,
                  shellUri, ConvertCreds(creds))
                {
                    AuthenticationMechanism = AuthenticationMechanism.Negotiate
                };

                return RunspaceFactory.CreateRunspace(connectionInfo);
            });
        }

        /// <summary>
        /// The caller's delegate decides the runspace configuration; because the invoker is local
        /// it also gets a RunspaceInvoke, so script strings are accepted.
        /// </summary>
        public static CPSInvoker ConnectLocal(Func<Runspace> initializeRunspace)
        {
            return new CPSInvoker(isRemote: false, initializeRunspace: initializeRunspace);
        }

        private CPSInvoker(bool isRemote, Func<Runspace> initializeRunspace)
        {
            _isRemote = isRemote;
            _initializeRunspace = initializeRunspace;            
            // The constructor opens the runspace at once, so a failed connection surfaces here as
            // an exception, after the runspace is released.
            try
            {
                Reconnect();
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }


        /// <summary>
        /// Disposes the current runspace and RunspaceInvoke, then creates and opens a new runspace,
        /// with the two events around the work. Each handler is copied to a local before the null
        /// check, so an unsubscribe between the check and the call cannot cause a null invocation.
        /// </summary>
        public void Reconnect()
        {
            try
            {
                Log.Message("Reconnecting PS invoker...");
                var beforeReconnectHandler = BeforeReconnect;

                if (beforeReconnectHandler != null)
                {
                    beforeReconnectHandler(this, new EventArgs());
                }

                if (_runspace != null)
                {
                    _runspace.Dispose();
                }

                if (_invoke != null)
                {
                    _invoke.Dispose();
                }

                _runspace = _initializeRunspace();
                _runspace.Open();

                // A remote runspace gets no RunspaceInvoke, so only Command-based calls work on
                // it.
                if (!_isRemote)
                {
                    _invoke = new RunspaceInvoke(_runspace);
                }

                var afterReconnectHandler = AfterReconnect;

                if (afterReconnectHandler != null)
                {
                    afterReconnectHandler(this, new EventArgs());
                }
            }
            catch (Exception)
            {
               throw;
            }
        }
        /// <summary>
        /// Uses a short-lived local invoker to read the WinRM client TrustedHosts value and appends
        /// serverName when it is not already listed. Example: for "hostA, hostB" and server
        /// "HOSTB", the entries match after trimming and ignoring case, so nothing changes. For
        /// "hostA" and server "srv1", the value becomes "hostA,srv1", and an empty value becomes
        /// just "srv1". Any failure is logged and swallowed, so the remote connection is still
        /// attempted.
        /// </summary>
        private static void AddServerToTrustedHosts(string serverName)
        {
            try
            {
                using (CPSInvoker invoker = ConnectLocal(() => RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault())))
                {
                    Log.Message("[PS] Adding server {0} to TrustedHosts", serverName);
                    object currentValueObj = invoker.InvokeScalar("(get-item wsman:\\localhost\\Client\\TrustedHosts).value");
                    string currentValue = (currentValueObj == null) ? string.Empty : currentValueObj.ToString();
                    bool serverExists = currentValue.Split(',').Any(host => host.Trim().Equals(serverName, StringComparison.OrdinalIgnoreCase));
                    // A value of "*" already trusts every host, so it is left alone; this case
                    // also logs the already-present message.
                    if (!serverExists && !currentValue.Trim().Equals("*"))
                    {
                        string newValue = serverName;
                        if (!String.IsNullOrEmpty(currentValue))
                        {
                            newValue = String.Format("{0},{1}", currentValue, newValue);
                        }

                        // Force suppresses the confirmation prompt that Set-Item shows when
                        // changing TrustedHosts.
                        invoker.Invoke("Set-Item",
                            new CommandParameter("Path", "wsman:\\localhost\\Client\\TrustedHosts"),
                            new CommandParameter("Value", newValue),
                            new CommandParameter("Force", true));
                    }
                    else
                    {
                        Log.Message("[PS] Server {0} is already in TrustedHosts", serverName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
               
            }
            
        }

        /// <summary>
        /// Script strings run only on local invokers, and any failure arrives wrapped by
        /// Invoke&lt;T&gt; in a general Exception.
        /// </summary>
        public Collection<PSObject> Invoke(string query)
        {            
            try
            {
                Log.TabMessage(2, "[PS] '{0}'", query);
                return InvokeScriptInternal(query);
            }
            catch (Exception)
            {
                throw;
            }
        }

       
        /// <summary>
        /// The commands form one pipeline, each receiving the previous command's output. Unlike the
        /// single-command overloads, this one logs nothing beforehand.
        /// </summary>
        public Collection<PSObject> Invoke(Command[] commands)
        {
            return Invoke(() => InvokeCommandInternal(commands));
        }
        
        public Collection<PSObject> Invoke(Command command)
        {
            Log.TabMessage(2, "[PS] '{0}'. Arguments: {1}.", command.CommandText, ComposeArgumentsList4Log(command));
            return Invoke(() => InvokeCommandInternal(new Command[] { command }));
        }

        /// <summary>
        /// Unlike InvokeScalar(string), returns the PSObject wrapper itself rather than its base
        /// object. Zero or several results throw.
        /// </summary>
        public PSObject InvokeScalar(Command command)
        {
            Log.TabMessage(2, "[PS] '{0}'. Arguments: {1}.", command.CommandText, ComposeArgumentsList4Log(command));

            return GetSingleObject(Invoke(() => InvokeCommandInternal(new Command[] { command })));
        }
        
        /// <summary>
        /// Runs the action under _lock and wraps any failure. The loop makes exactly one attempt. A
        /// caught exception is logged, then rethrown as a new Exception whose message starts with
        /// "Failed to execute PowerShell command:" and whose inner exception is the original. The
        /// lock is held for the whole call, so a long-running pipeline blocks other threads using
        /// this instance.
        /// </summary>
        private T Invoke<T>(Func<T> action)
        {
            lock (_lock)
            {
                Exception lastException = null;
                for (int i = 0; i < 1; i++)
                {
                    try
                    {
                        return action();
                    }
                    catch (Exception ex)
                    {
                        Log.TabMessage(2, "[PS] First chance exception: {0}", ex.ToString());
                        lastException = ex;
                    }
                }

                string message = string.Empty;
                if (lastException != null && !string.IsNullOrEmpty(lastException.Message))
                {
                    message = lastException.Message;
                }

                throw new Exception(String.Format("Failed to execute PowerShell command: {0}", message), lastException);
            }
        }

        /// <summary>
        /// Builds one Command from the name and parameters, so the call takes the logged
        /// single-command path.
        /// </summary>
        public Collection<PSObject> Invoke(string commandName, params CommandParameter[] Params)
        {
            Command cmd = new Command(commandName);
            
            foreach (var param in Params)
                cmd.Parameters.Add(param);

            return Invoke(cmd);
        }

        /// <summary>
        /// Formats parameters as name='value' pairs joined by ';', for example
        /// Path='wsman:\localhost\Client\TrustedHosts';Value='srv1';Force='True'. PSCredential
        /// values are masked as n/a. Any exception while formatting, such as a parameter whose
        /// Value is null, replaces the whole list with n/a, so logging never stops the command from
        /// running.
        /// </summary>
        public static string ComposeArgumentsList4Log(Command command)
        {
            try
            {
                List<string> argList = new List<string>();

                foreach (var param in command.Parameters)
                {
                    string value;
                    if (param.Value is PSCredential)
                    {
                        value = "n/a";
                    }
                    else
                    {
                        value = param.Value.ToString();
                    }

                    argList.Add(String.Format("{0}='{1}'", param.Name, value));
                }

                return String.Join(";", argList.ToArray());
            }
            catch (Exception)
            {
                return "n/a";
            }
        }

        /// <summary>
        /// Requires exactly one result; zero results and several results both throw.
        /// </summary>
        private PSObject GetSingleObject(Collection<PSObject> col)
        {
            if (col.Count == 0)
            {
                throw new Exception("Unable to retrieve object");
            }
            else if (col.Count > 1)
            {
                throw new Exception("Too many objects were retrieved");
            }

            return col[0];
        }

        public PSObject RetrieveObject(string query)
        {
            Collection<PSObject> items = Invoke(query);
            return GetSingleObject(items);
        }

        /// <summary>
        /// Behaves like RetrieveObject except that no result yields null instead of an exception;
        /// several results still throw, naming the query.
        /// </summary>
        public PSObject FindObject(string query)
        {
            Collection<PSObject> items = Invoke(query);
            if (items.Count == 0)
            {
                return null;
            }
            else if (items.Count > 1)
            {
                throw new Exception(String.Format("Too many objects were retrieved. Query: [{0}]", query));
            }
            return items[0];
        }
        
        /// <summary>
        /// Returns the unwrapped BaseObject of the single result, or null when that element is
        /// itself null. Zero or several results throw with the query in the message.
        /// </summary>
        public object InvokeScalar(string query)
        {
            var objects = Invoke(query);

            if (objects.Count == 0)
            {
                throw new Exception(String.Format("Unable to retrieve result. Query: [{0}]", query));
            }
            if (objects.Count > 1)
            {
                throw new Exception(String.Format("Too many results were retrieved. Query: [{0}]", query));
            }

            var obj = objects[0];
            if (obj == null)
            {
                return null;
            }

            return obj.BaseObject;
        }

        /// <summary>
        /// Static counterpart of GetSingleObject for collections obtained elsewhere; its error
        /// message includes the count.
        /// </summary>
        public static PSObject GetObject(Collection<PSObject> coll)
        {
            if (coll.Count == 0)
            {
                throw new Exception("Object was not found");
            }
            else if (coll.Count > 1)
            {
                throw new Exception(String.Format("Multiple objects returned. Count: [{0}]", coll.Count));
            }
            return coll[0];
        }

        /// <summary>
        /// Copies the plain-text password one character at a time into a SecureString, the form
        /// PSCredential takes.
        /// </summary>
        public static PSCredential ConvertCreds(CCredentials creds)
        {
            SecureString psPassword = new SecureString();
            string passw = creds.GetPassword();
            for (int i = 0; i < passw.Length; i++)
            {
                psPassword.AppendChar(passw[i]);
            }
            return new PSCredential(creds.UserName, psPassword);
        }

        /// <summary>
        /// Remote invokers have no RunspaceInvoke, so they refuse script strings with
        /// NotSupportedException before taking the lock.
        /// </summary>
        private Collection<PSObject> InvokeScriptInternal(string script)
        {
            if (_isRemote)
            {
                throw new NotSupportedException();
            }

            return Invoke<Collection<PSObject>>(() =>
            {
                return _invoke.Invoke(script);
            }
           );
        }

        /// <summary>
        /// Runs the commands as one pipeline, then drains its non-terminating error stream. Results
        /// are returned only when that stream is empty. Otherwise a single ErrorRecord is rethrown
        /// as its own exception, several become an AggregateException, and the output is discarded.
        /// </summary>
        private Collection<PSObject> InvokeCommandInternal(Command[] commands)
        {
            using (var pipeLine = _runspace.CreatePipeline())
            {          
                foreach (var command in commands)
                {
                    pipeLine.Commands.Add(command);
                }

                Collection<PSObject> results = pipeLine.Invoke();

                if (pipeLine.Error.Count > 0)
                {
                    List<ErrorRecord> errors = new List<ErrorRecord>();
                    // Error objects that are none of ErrorRecord, a collection of ErrorRecord, or
                    // PSObject are logged and skipped; null entries are skipped without logging.
                    while (pipeLine.Error.Count > 0)
                    {
                        object errObj = pipeLine.Error.Read();
                        // The error stream wraps each ErrorRecord in a PSObject.
                        if (errObj is PSObject && ((PSObject)errObj).BaseObject is ErrorRecord)
                        {
                            errObj = ((PSObject)errObj).BaseObject;
                        }
                        if (errObj != null)
                        {
                            Log.Message("Error object: {0}", errObj.ToString());
                            if (errObj is ErrorRecord)
                            {
                                Log.Message("Error object is ErrorRecord");
                                errors.Add(errObj as ErrorRecord);
                            }
                            else if (errObj is Collection<ErrorRecord>)
                            {
                                Log.Message("Error object is Collection<ErrorRecord>");
                                foreach (ErrorRecord err in (errObj as Collection<ErrorRecord>))
                                {
                                    if(err != null)
                                        errors.Add(err);
                                }
                                continue;
                            }
                            else if (errObj is PSObject)
                            {
                                // A PSObject that does not wrap an ErrorRecord ends the drain at
                                // once and throws with its text, ignoring any errors still queued.
                                Log.Message("Error object is PSObject");
                                throw new Exception(errObj.ToString());
                            }
                        }
                    }

                    if (errors.Any())
                    {
                        if (errors.Count == 1)
                        {
                            // A single error keeps its own exception type, which callers reach as
                            // the inner exception of the wrapper that Invoke<T> throws.
                            throw errors[0].Exception;
                        }

                        throw new AggregateException(errors.Select(err => err.Exception));
                    }
                }

                return results;
            }
        }
        
        /// <summary>
        /// Also runs when the constructor's Reconnect fails. Errors are logged rather than thrown,
        /// and the fields keep their references.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_runspace != null)
                {
                    _runspace.Dispose();
                }

                if (_invoke != null)
                {
                    _invoke.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
