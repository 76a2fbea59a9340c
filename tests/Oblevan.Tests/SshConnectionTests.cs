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
            string address = Run("bash", $"{Scripts}/start.sh {Root} {port} {UnityEngine.Application.dataPath}/Solver/Solver.exe").Trim();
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

        /// <summary>
        /// Uploads the case as FlowController.RunSolver writes it for a remote run (the image with its seeds
        /// LZ4-compressed, no target meshes) and the job file, and monitors the analyzer, as RemoteStandaloneSolver
        /// does; a stop is asked for before the job file goes up, so that it comes before the analyzer ends.
        /// </summary>
        (List<string> status, List<string> queue, List<string> messages, (bool, bool) finished) RunAnalysis(bool stop)
        {
            string work = PathUtility.GetLocalWorkingDirectory();
            SolverTests.WriteCase(PathUtility.GetJobFilePath());
            MedicalImage<short> image = DMesh.Reader.ReadImage(File.ReadAllBytes(Path.Combine(work, "image.dimage")));
            // Seeds in the tibia (region 1) and the talus (region 3): region, then x and y swapped, z.
            byte[] imageBytes = DMesh.DMeshConvert.ToByteArray(image.ToDMeshObject(new float[] { 1, 7, 7, 20, 3, 6, 9, 5 }, 1));
            File.WriteAllBytes(Path.Combine(work, "image.lz4"), imageBytes.CompressBytes());
            File.WriteAllText(PathUtility.GetSolverInputFilePath(), SolverInput.ToJsonFormat(new SolverInput { imagePath = "scan", targetMeshes = "", bodyPart = "Ankle", uncompressedImageSize = imageBytes.Length }));
            File.WriteAllText(PathUtility.GetJobFilePath(), JobFile.ToJsonFormat(new JobFile { product = "OrthoAnkle", pathToSolverExe = ssh.remoteSolverPath,
                pathToCaseFolder = PathUtility.GetCustomerLinuxCaseNetworkFolder(), pathToSolverInfo = "solverInput.json", pathToImage = "image.lz4", hwId = ProductManager.customerID, additionalArgs = new List<string>() }));

            List<int> progress = new List<int>();
            Assert.True(Await<bool>(done => ssh.UploadFiles(new[] { PathUtility.GetSolverInputFilePath(), Path.Combine(work, "image.lz4") },
                PathUtility.GetCustomerLinuxCaseFolder(), (s, m) => done(s), p => progress.Add(p))));
            Assert.Equal(100, progress.Last());

            List<string> status = new List<string>(), queue = null, messages = null;
            TaskCompletionSource<(bool, bool)> finished = new TaskCompletionSource<(bool, bool)>();
            Action upload = () => Assert.True(Await<bool>(done => ssh.UploadFiles(new[] { PathUtility.GetJobFilePath() }, PathUtility.GetLinuxJobFolder(), (s, m) => done(s))));
            if (!stop)
                upload();
            ssh.MonitorSolverProgress(PathUtility.GetCurrentCaseRemoteLogFile(), (s, t) => finished.SetResult((s, t)), (q, m) => { queue = q; messages = m; },
                s => { lock (status) status.Add(s); });
            if (stop)
            {
                SshConnection.TerminateComputations();
                upload();
            }
            Assert.True(finished.Task.Wait(Wait), "no reply");
            return (status, queue, messages, finished.Task.Result);
        }

        [Fact]
        public void CloudAnalysis_UploadMonitorDownload()
        {
            var run = RunAnalysis(stop: false);
            Assert.Equal((true, false), run.finished);
            Assert.Contains("100", run.status);
            Assert.Contains("resultMeshes/resultMeshes.dmesh", run.queue);
            Assert.Contains("INFO: Bones: tibia, talus", run.messages);
            string work = PathUtility.GetLocalWorkingDirectory();
            Assert.True(Await<bool>(done => ssh.DownloadFiles(work, run.queue.ToArray(), Array.Empty<string>(), (s, m) => done(s))));
            Assert.True(File.Exists(Path.Combine(work, "solverOutput.json")));
            Assert.Equal(new[] { "tibia", "talus" }, DMesh.Reader.ReadMeshes(Path.Combine(work, "resultMeshes/resultMeshes.dmesh")).Select(m => m.name));
        }

        [Fact]
        public void CloudAnalysis_Stopped_ReportsTerminated()
        {
            Assert.Equal((false, true), RunAnalysis(stop: true).finished);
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
