/*
 * Runs PowerShell commands, singly, as an array or by name with parameters, and returns their
 * output objects; hidden from COM.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security;

namespace Cyleno.Backup.PSDirectLib
{
    [ComVisible(false)]
    public interface IPSCommandInvoker : IDisposable
    {
        Collection<PSObject> Invoke(Command command);
        Collection<PSObject> Invoke(Command[] command);
        Collection<PSObject> Invoke(string commandName, params CommandParameter[] Params);
    }
}
