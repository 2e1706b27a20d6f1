/*
 * Checks CPSInvoker on plain local runspaces with the default session state. It covers script and
 * cmdlet results, and how InvokeScalar, FindObject and RetrieveObject treat zero, one or many
 * results. It also covers non-terminating errors turned into exceptions, reconnecting, and the log
 * and credential helpers. The last two tests use no runspace: they cover ProtectedStorage,
 * CStringCoder and the Win32 error mapping of CRemoteFileManager.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using Cyleno.Backup.PSDirectLib;
using Xunit;

namespace Cyleno.Backup.PSDirectLib.Tests
{
    public class CPSInvokerTests
    {
        private static CPSInvoker ConnectLocal()
        {
            // Each call makes a fresh default runspace, so tests share no variables.
            return CPSInvoker.ConnectLocal(() => RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault()));
        }

        [Fact]
        public void ScriptResultsAndInvokeScalarCounts()
        {
            using (CPSInvoker invoker = ConnectLocal())
            {
                Assert.Equal(3, invoker.Invoke("1 + 2")[0].BaseObject);
                Assert.Equal(7, invoker.InvokeScalar("3 + 4"));
                // InvokeScalar needs exactly one result. $null counts as one and gives null, while
                // an empty array and a two-item array both throw.
                Assert.Null(invoker.InvokeScalar("$null"));
                Assert.Throws<Exception>(() => invoker.InvokeScalar("@()"));
                Assert.Throws<Exception>(() => invoker.InvokeScalar("1, 2"));
            }
        }

        [Fact]
        public void CmdletWithParameters()
        {
            using (CPSInvoker invoker = ConnectLocal())
            {
                // Parameters are passed as CommandParameter objects rather than spliced into
                // script text. Join-Path uses the platform separator, hence Path.Combine for the
                // expected value.
                var results = invoker.Invoke("Join-Path", new CommandParameter("Path", "a"), new CommandParameter("ChildPath", "b"));

                Assert.Equal(Path.Combine("a", "b"), Assert.Single(results).BaseObject);
            }
        }

        [Fact]
        public void NonTerminatingErrorsBecomeExceptions()
        {
            using (CPSInvoker invoker = ConnectLocal())
            {
                // With isScript true the text runs as a script. One error becomes the
                // InnerException directly, while two become an AggregateException holding each
                // error in order.
                Exception one = Assert.Throws<Exception>(() => invoker.Invoke(new Command("Write-Error 'a'", true)));
                Assert.StartsWith("Failed to execute PowerShell command", one.Message);
                Assert.Equal("a", Assert.IsType<Microsoft.PowerShell.Commands.WriteErrorException>(one.InnerException).Message);

                Exception two = Assert.Throws<Exception>(() => invoker.Invoke(new Command("Write-Error 'a'; Write-Error 'b'", true)));
                AggregateException all = Assert.IsType<AggregateException>(two.InnerException);
                Assert.Equal(new[] { "a", "b" }, all.InnerExceptions.Select(e => e.Message));
            }
        }

        [Fact]
        public void FindObjectGivesNullWhereRetrieveObjectThrows()
        {
            using (CPSInvoker invoker = ConnectLocal())
            {
                // For the same empty result, FindObject gives null and RetrieveObject throws.
                Assert.Null(invoker.FindObject("@()"));
                Assert.Throws<Exception>(() => invoker.RetrieveObject("@()"));
            }
        }

        [Fact]
        public void ReconnectRaisesEventsAndGivesFreshRunspace()
        {
            using (CPSInvoker invoker = ConnectLocal())
            {
                string raised = "";
                // Each handler appends, so the final string shows each event fired once and in
                // order.
                invoker.BeforeReconnect += (s, e) => raised += "before;";
                invoker.AfterReconnect += (s, e) => raised += "after;";
                invoker.Invoke("$x = 5");

                invoker.Reconnect();

                Assert.Equal("before;after;", raised);
                // $x was set before Reconnect, and its absence afterwards shows that runspace
                // state does not carry over.
                Assert.Equal(false, invoker.InvokeScalar("Test-Path variable:x"));
            }
        }

        [Fact]
        public void ArgumentsListMasksCredentials()
        {
            Command command = new Command("New-PSSession");
            command.Parameters.Add("Name", "s1");
            // The credential value is logged as n/a while other values are quoted by name. A null
            // parameter value turns the whole list into n/a.
            command.Parameters.Add("Credential", CPSInvoker.ConvertCreds(new CCredentials("user", "pw")));
            Assert.Equal("Name='s1';Credential='n/a'", CPSInvoker.ComposeArgumentsList4Log(command));

            command.Parameters.Add("VmId", null);
            Assert.Equal("n/a", CPSInvoker.ComposeArgumentsList4Log(command));
        }

        [Fact]
        public void ConvertCredsCarriesUserAndPassword()
        {
            // The password round-trips through the PSCredential and is read back via
            // GetNetworkCredential, and the backslash domain form stays in UserName.
            PSCredential creds = CPSInvoker.ConvertCreds(new CCredentials("domain\\user", "p@ss"));

            Assert.Equal("domain\\user", creds.UserName);
            Assert.Equal("p@ss", creds.GetNetworkCredential().Password);
        }

        [Fact]
        public void SecretsInMemoryAndUndecodableValues()
        {
            Guid id = Guid.NewGuid();
            // Setting the same id twice keeps the last value, and an unknown id gives null. Text
            // that is not Base64 decodes to an empty string whichever flag is passed.
            ProtectedStorage.SetPasswordInMemory(id, "first");
            ProtectedStorage.SetPasswordInMemory(id, "last");

            Assert.Equal("last", ProtectedStorage.FindPasswordInMemory(id));
            Assert.Null(ProtectedStorage.FindPasswordInMemory(Guid.NewGuid()));
            Assert.Equal("", CStringCoder.Decode("not base64!", true));
            Assert.Equal("", CStringCoder.Decode("not base64!", false));
        }

        [Fact]
        public void Win32ErrorsMapToExceptions()
        {
            // SetLastPInvokeError sets the saved last error, so the mapping can be checked without
            // a failing call. Codes 2, 3 and 5 map to the named .NET exceptions.
            Marshal.SetLastPInvokeError(2);
            Assert.IsType<FileNotFoundException>(CRemoteFileManager.GetExceptionFromWin32Error());
            Marshal.SetLastPInvokeError(3);
            Assert.IsType<DirectoryNotFoundException>(CRemoteFileManager.GetExceptionFromWin32Error());
            Marshal.SetLastPInvokeError(5);
            Assert.IsType<UnauthorizedAccessException>(CRemoteFileManager.GetExceptionFromWin32Error());

            // Code 32 is none of those three and falls to a plain IOException. Its HResult is
            // 0x80070000 ORed with 0x20, the form MakeHResult builds.
            Marshal.SetLastPInvokeError(32);
            Exception other = CRemoteFileManager.GetExceptionFromWin32Error();
            Assert.IsType<IOException>(other);
            Assert.Equal(unchecked((int)0x80070020), other.HResult);
        }
    }
}
