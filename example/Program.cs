using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation.Runspaces;
using Cyleno.Backup.PSDirectLib;

namespace Cyleno.Backup.PSDirectLib.Example
{
    /// <summary>
    /// Copies a host file into a new folder in the guest's temp folder and prints that folder's
    /// listing. The host runspace has the PowerShell Direct stand-in of stubs/ loaded.
    /// Usage: vmId user password hostFile
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- <vmId> <user> <password> <hostFile>");
                return 2;
            }

            InitialSessionState hostState = InitialSessionState.CreateDefault();
            hostState.StartupScripts.Add(Path.Combine(AppContext.BaseDirectory, "PsDirect.ps1"));
            CPSInvoker hostInvoker = CPSInvoker.ConnectLocal(() => RunspaceFactory.CreateRunspace(hostState));

            using (CGuestOperations guest = new CGuestOperations(new CVmPsConnection(args[0], new CCredentials(args[1], args[2]), hostInvoker)))
            {
                string folder = Path.Combine(guest.GetTempFileFolderInGuest(), Guid.NewGuid().ToString());
                guest.CreateDirectoryInGuest(folder);
                guest.CopyFileFromHostToGuest(args[3], Path.Combine(folder, Path.GetFileName(args[3])));

                List<string> files = new List<string>();
                guest.ListDirectoryInGuest(folder, files);
                Console.WriteLine("Guest folder {0}:", folder);
                foreach (string file in files)
                {
                    Console.WriteLine(file);
                }
            }

            return 0;
        }
    }
}
