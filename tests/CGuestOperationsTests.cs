/*
 * Exercises each public guest operation in one pass and checks that failures throw, against a
 * connection whose guest is the local machine. Guest paths are therefore host paths, and the
 * guest's temp folder is the host's. Each test instance gets its own folder under temp. The
 * operations create and remove that folder, and Dispose deletes it if a test left it behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation.Runspaces;
using Cyleno.Backup.PSDirectLib;
using Xunit;

namespace Cyleno.Backup.PSDirectLib.Tests
{
    /// <summary>
    /// Runs the guest operations over the PowerShell Direct stand-in of stubs/, whose guest is this
    /// machine.
    /// </summary>
    public class CGuestOperationsTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps the folder unique, and xUnit makes a new instance for each
        /// test.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "psdirect-" + Guid.NewGuid());

        /// <summary>
        /// The host runspace runs PsDirect.ps1 from the output folder at startup. The VM id is a
        /// fresh Guid and the credentials are fixed test values.
        /// </summary>
        private static CGuestOperations Open()
        {
            InitialSessionState hostState = InitialSessionState.CreateDefault();
            hostState.StartupScripts.Add(Path.Combine(AppContext.BaseDirectory, "PsDirect.ps1"));
            CPSInvoker hostInvoker = CPSInvoker.ConnectLocal(() => RunspaceFactory.CreateRunspace(hostState));
            return new CGuestOperations(new CVmPsConnection(Guid.NewGuid().ToString(), new CCredentials("user", "pw"), hostInvoker));
        }

        /// <summary>
        /// This check is needed because the passing test already deletes the folder through the
        /// guest.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void EachOperationOnce()
        {
            // The apostrophes in both file names check that Quote escapes single quotes in paths
            // sent to the guest and host scripts.
            string hostFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + " it's.txt");
            File.WriteAllText(hostFile, "content");
            string guestFile = Path.Combine(_folder, "a file's.txt");
            string renamed = Path.Combine(_folder, "b.txt");
            // The copied-back file is named back with no extension, which is why the listing
            // expects back next to b.txt.
            string copiedBack = Path.Combine(_folder, "back");
            try
            {
                using (CGuestOperations guest = Open())
                {
                    Assert.True(File.Exists(guest.GetTempFileNameInGuest()));
                    // This only holds because the guest is this machine.
                    Assert.Equal(Path.GetTempPath(), guest.GetTempFileFolderInGuest());

                    guest.CreateDirectoryInGuest(_folder);
                    Assert.True(guest.DirectoryExistsInGuest(_folder));

                    guest.CopyFileFromHostToGuest(hostFile, guestFile);
                    Assert.True(guest.FileExistsInGuest(guestFile));

                    guest.RenameFileInGuest(guestFile, renamed);
                    Assert.False(guest.FileExistsInGuest(guestFile));
                    Assert.True(guest.FileExistsInGuest(renamed));

                    guest.CopyFileFromGuestToHost(renamed, copiedBack);
                    Assert.Equal("content", File.ReadAllText(copiedBack));

                    // The list is seeded with a stale entry to prove it is cleared before being
                    // filled.
                    List<string> files = new List<string> { "stale" };
                    guest.ListDirectoryInGuest(_folder, files);
                    // Sorting keeps the check independent of listing order.
                    files.Sort();
                    Assert.Equal(new[] { "b.txt", "back" }, files);

                    // An exit code of 3 shows the program's own code is returned, not a success
                    // flag. The /bin paths need a Unix-like host.
                    Assert.Equal(3, guest.RunProgramInGuest("/bin/sh", "-c \"exit 3\"", 10000));
                    Assert.Equal(0, guest.RunProgramInGuest("/bin/true", "", 10000));

                    guest.DeleteFileInGuest(renamed);
                    Assert.False(guest.FileExistsInGuest(renamed));

                    // Deletion recurses, though the folder is empty by this point.
                    guest.DeleteDirectoryInGuest(_folder);
                    Assert.False(guest.DirectoryExistsInGuest(_folder));
                }
            }
            finally
            {
                // The host file lives outside _folder, so Dispose would not remove it.
                File.Delete(hostFile);
            }
        }

        [Fact]
        public void FailuresThrow()
        {
            using (CGuestOperations guest = Open())
            {
                // Removing a missing file must surface as a plain Exception with this message
                // prefix.
                Exception missing = Assert.Throws<Exception>(() => guest.DeleteFileInGuest(Path.Combine(_folder, "none")));
                Assert.StartsWith("Failed to execute cmd in VM", missing.Message);

                // A 200 ms timeout against a 5 s sleep takes the kill-and-throw branch.
                Assert.Throws<Exception>(() => guest.RunProgramInGuest("/bin/sleep", "5", 200));
            }
        }
    }
}
