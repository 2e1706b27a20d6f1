using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;

namespace Cyleno.Backup.PSDirectLib
{
    /// <summary>
    /// Works inside the guest through one PowerShell Direct session, which it owns. Work in the
    /// guest runs as script in the session, copies run on the host side with the session by its
    /// name. A failing command throws, and the caller retries.
    /// </summary>
    public class CGuestOperations : IDisposable
    {
        private CVmPsConnection _connection;

        public CGuestOperations(CVmPsConnection connection)
        {
            _connection = connection;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public string GetTempFileNameInGuest()
        {
            return _connection.InvokeScalar("[System.IO.Path]::GetTempFileName()").ToString();
        }

        public string GetTempFileFolderInGuest()
        {
            return _connection.InvokeScalar("[System.IO.Path]::GetTempPath()").ToString();
        }

        public void CopyFileFromHostToGuest(string src, string dst)
        {
            InvokeOnHost("Copy-Item -LiteralPath {0} -Destination {1} -ToSession (Get-PSSession -Name {2})", src, dst);
        }

        public void CopyFileFromGuestToHost(string src, string dst)
        {
            InvokeOnHost("Copy-Item -LiteralPath {0} -Destination {1} -FromSession (Get-PSSession -Name {2})", src, dst);
        }

        public void RenameFileInGuest(string src, string dst)
        {
            _connection.Invoke(String.Format("Move-Item -LiteralPath {0} -Destination {1}", Quote(src), Quote(dst)));
        }

        public void DeleteFileInGuest(string file)
        {
            _connection.Invoke(String.Format("Remove-Item -LiteralPath {0}", Quote(file)));
        }

        /// <summary>
        /// Starts the program with its args, waits up to timeoutMs and returns its exit code. A
        /// program that has not ended by then is killed, and the call throws.
        /// </summary>
        public int RunProgramInGuest(string path, string args, int timeoutMs)
        {
            string script = String.Format("$p = [System.Diagnostics.Process]::Start({0}, {1}); " +
                "if (-not $p.WaitForExit({2})) {{ $p.Kill(); throw ('Program did not exit within {2} ms: ' + {0}) }}; $p.ExitCode",
                Quote(path), Quote(args ?? String.Empty), timeoutMs);
            return Convert.ToInt32(_connection.InvokeScalar(script).BaseObject);
        }

        /// <summary>
        /// Deletes the folder with its contents.
        /// </summary>
        public void DeleteDirectoryInGuest(string folder)
        {
            _connection.Invoke(String.Format("Remove-Item -LiteralPath {0} -Recurse", Quote(folder)));
        }

        public void CreateDirectoryInGuest(string folder)
        {
            _connection.Invoke(String.Format("New-Item -ItemType Directory -Path {0} | Out-Null", Quote(folder)));
        }

        /// <summary>
        /// Clears the list, then fills it with the names of the folder's files and folders.
        /// </summary>
        public void ListDirectoryInGuest(string folder, List<string> files)
        {
            Collection<PSObject> names = _connection.Invoke(String.Format("Get-ChildItem -LiteralPath {0} -Name", Quote(folder)));
            files.Clear();
            foreach (PSObject name in names)
            {
                if (name != null)
                {
                    files.Add(name.ToString());
                }
            }
        }

        public bool DirectoryExistsInGuest(string folder)
        {
            return TestPath(folder, "Container");
        }

        public bool FileExistsInGuest(string file)
        {
            return TestPath(file, "Leaf");
        }

        private bool TestPath(string path, string pathType)
        {
            string script = String.Format("Test-Path -LiteralPath {0} -PathType {1}", Quote(path), pathType);
            return (bool)_connection.InvokeScalar(script).BaseObject;
        }

        /// <summary>
        /// Runs a copy on the host, so that a failure is reported as a failed VM command. The
        /// format takes the source, the destination and the session name.
        /// </summary>
        private void InvokeOnHost(string format, string src, string dst)
        {
            string script = String.Format(format, Quote(src), Quote(dst), Quote(_connection.VmPsSessionName));
            _connection.Invoke(new Command(script, true));
        }

        /// <summary>
        /// Makes a single-quoted PowerShell literal of the text.
        /// </summary>
        private static string Quote(string text)
        {
            return String.Format("'{0}'", CodeGeneration.EscapeSingleQuotedStringContent(text));
        }
    }
}
