/*
 * Sets up a server process for tests, points the program at it and tears it down on Dispose. The
 * constructor writes a tab-separated accounts file of address, lowercase SHA-256 hex of the
 * password and a status, then finds a free loopback port. It runs start.sh with the root folder,
 * port and solver folder, and writes the address that script prints into the program's IP and port
 * file. Dispose runs stop.sh and deletes the root folder with all its contents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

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
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so the script can take it.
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
}
