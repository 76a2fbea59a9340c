using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblevan;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>
    /// Starts the cloud server stand-in (stubs/server) on a free port with two accounts and the analyzer
    /// stand-in; the setting beside the program points at it.
    /// </summary>
    public sealed class SshServer : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "oblevan-server-" + Guid.NewGuid().ToString("N"));
        static readonly string Scripts = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/server"));

        public SshServer()
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "accounts.txt"),
                $"doctor@clinic.example\t{Sha256("right")}\tok\nnew@clinic.example\t{Sha256("first")}\tchange\n");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string address = Run("bash", $"{Scripts}/start.sh {Root} {port} {UnityEngine.Application.dataPath}/Solver").Trim();
            Directory.CreateDirectory(Path.GetDirectoryName(PathUtility.GetIPPortFilePath()));
            File.WriteAllText(PathUtility.GetIPPortFilePath(), address);
        }

        static string Sha256(string text)
            => string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));

        static string Run(string file, string args)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            Run("bash", $"{Scripts}/stop.sh {Root}");
            Directory.Delete(Root, true);
        }
    }

    public class SshConnectionTests : IClassFixture<SshServer>
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        readonly SshServer server;
        readonly SshConnection ssh;

        public SshConnectionTests(SshServer server)
        {
            this.server = server;
            typeof(PathUtility).GetMethod("Awake", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(new PathUtility(), null);
            ProductManager.customerID = "board-1";
            LoginController.hashedUsername = "hash1";
            PathUtility.CreateWorkingDirectory(Guid.NewGuid().ToString("N"));
            ssh = new SshConnection(string.Empty, "solver/Solver.exe", UnityEngine.Application.persistentDataPath, UnityEngine.Application.dataPath);
        }

        static T Await<T>(Action<Action<T>> call)
        {
            TaskCompletionSource<T> result = new TaskCompletionSource<T>();
            call(result.SetResult);
            Assert.True(result.Task.Wait(Wait), "no reply");
            return result.Task.Result;
        }

        [Fact]
        public void IssueReport_UploadedAndRelayed_ThenQuitDeletesCaseFolder()
        {
            string email = Path.Combine(PathUtility.GetLocalWorkingDirectory(), "email.json");
            File.WriteAllText(email, "{\"subject\": \"Bonelogic Issue Report\"}");
            Assert.True(Await<bool>(done => ssh.UploadFiles(new[] { email }, PathUtility.GetCustomerLinuxCaseFolder(), (s, m) => done(s))));
            Assert.True(Await<bool>(done => ssh.SendEmail("/" + PathUtility.GetCustomerLinuxCaseFolder() + "/email.json", (s, m) => done(s))));
            Assert.Contains(Directory.GetFiles(Path.Combine(server.Root, "outbox")), f => File.ReadAllText(f).Contains("Bonelogic Issue Report"));

            string caseFolder = Path.Combine(server.Root, PathUtility.GetCustomerLinuxCaseFolder());
            Assert.True(Directory.Exists(caseFolder));
            Assert.True(Await<bool>(done => ssh.DeleteFiles("/" + PathUtility.GetCustomerLinuxCaseFolder(), (s, m) => done(s))));
            Assert.False(Directory.Exists(caseFolder));
        }
    }
}
