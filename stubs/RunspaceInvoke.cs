// A stand-in for Windows PowerShell's System.Management.Automation.RunspaceInvoke, which
// PowerShell 7 does not have. It holds only what CPSInvoker calls and hands each script on to the
// runspace's own pipeline.
using System;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    /// <summary>
    /// Runs scripts on a runspace that the caller opened and still owns.
    /// </summary>
    public class RunspaceInvoke : IDisposable
    {
        private Runspace _runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            _runspace = runspace;
        }

        /// <summary>
        /// Runs the script on a new pipeline of the runspace and returns its output. A terminating
        /// error throws; non-terminating errors are not reported.
        /// </summary>
        public Collection<PSObject> Invoke(string script)
        {
            using (Pipeline pipeline = _runspace.CreatePipeline(script))
            {
                return pipeline.Invoke();
            }
        }

        /// <summary>
        /// Leaves the runspace open, since the caller disposes it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
