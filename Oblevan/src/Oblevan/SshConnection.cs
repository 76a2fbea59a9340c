using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// The connection to the cloud server: files go over SFTP, requests (login, licence, password, e-mail,
    /// deletion, termination) are commands whose reply starts with "true" or "false" and a message.
    /// The address is the setting PathUtility.GetIPPortFilePath() names, as "account@host:port". Every
    /// call works on its own thread and reports through its callback, on that thread.
    /// </summary>
    public class SshConnection
    {
        public string remoteSolverPath;

        private string remoteBaseDir;
        private ConnectionInfo connectionInfo;
        /// <summary>The remote folder of the case being monitored, where the results are downloaded from.</summary>
        private string caseFolder;
        /// <summary>The connection made last: the program scene's, whose case TerminateComputations stops.</summary>
        private static SshConnection current;

        public SshConnection(string remoteBaseDir, string remoteSolverPath, string persistentDataPath, string dataPath)
        {
            this.remoteBaseDir = remoteBaseDir;
            this.remoteSolverPath = remoteSolverPath;
            string[] address = File.ReadAllText(PathUtility.GetIPPortFilePath()).Trim().Split('@', ':');
            connectionInfo = new ConnectionInfo(address[1], int.Parse(address[2]), address[0], new NoneAuthenticationMethod(address[0]))
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            current = this;
        }

        /// <summary>Checks LoginController's credentials: "UpdatePassword" with success when the password must change.</summary>
        public void TryLogin(Action<bool, string> callback)
        {
            InBackground(() =>
            {
                bool success = Succeeded(Request("login", LoginController.username, LoginController.password)[0], out string message);
                return () => callback(success, message);
            }, () => callback(false, "ServerUnreachable"));
        }

        /// <summary>Reply lines after the first: the licensed products (comma separated), an update URL, "true" to force a password change.</summary>
        public void CheckLicense(LicenseCheckCallback callback)
        {
            InBackground(() =>
            {
                string[] reply = Request("license", LoginController.username, LoginController.password);
                bool success = Succeeded(reply[0], out string message);
                ProductName[] products = reply.Length > 1 ? reply[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => (ProductName)Enum.Parse(typeof(ProductName), p.Trim())).ToArray() : new ProductName[0];
                string updateUrl = reply.Length > 2 ? reply[2].Trim() : "";
                return () => callback(success, message, products, updateUrl.Length > 0, updateUrl, reply.Length > 3 && reply[3].Trim() == "true");
            }, () => callback(false, "ServerUnreachable", new ProductName[0]));
        }

        public void ChangePassword(Action<bool, string> callback, string oldPassword, string newPassword)
        {
            InBackground(() =>
            {
                bool success = Succeeded(Request("password", LoginController.username, oldPassword, newPassword)[0], out string message);
                return () => callback(success, message);
            }, () => callback(false, "ServerUnreachable"));
        }

        /// <summary>Uploads into remoteFolder, creating it; the progress in percent ends with 100, or -1 on failure.</summary>
        public void UploadFiles(string[] localPaths, string remoteFolder, Action<bool, string> callback, Action<int> progress = null)
        {
            InBackground(() =>
            {
                using (SftpClient sftp = ConnectSftp())
                {
                    string folder = RemotePath(remoteFolder);
                    string path = folder.StartsWith("/") ? "/" : "";
                    foreach (string part in folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        path += part;
                        if (!sftp.Exists(path))
                            sftp.CreateDirectory(path);
                        path += "/";
                    }
                    long total = Math.Max(1, localPaths.Sum(p => new FileInfo(p).Length)), sent = 0;
                    int percent = -1;
                    foreach (string localPath in localPaths)
                    {
                        using (FileStream file = File.OpenRead(localPath))
                        {
                            long before = sent;
                            sftp.UploadFile(file, path + Path.GetFileName(localPath), true, uploaded =>
                            {
                                int now = (int)(100 * (before + (long)uploaded) / total);
                                if (now != percent && progress != null)
                                    progress(percent = now);
                            });
                            sent += file.Length;
                        }
                    }
                    if (percent < 100)
                        progress?.Invoke(100);
                }
                return () => callback(true, "");
            }, () =>
            {
                progress?.Invoke(-1);
                callback(false, "UploadFail");
            });
        }

        /// <summary>
        /// Polls the progress log each second: "STAT:" lines give the status (a percentage), a lost connection
        /// "Disconnected". The server ends the log with "FILE name" lines and DONE, FAILED or TERMINATED.
        /// </summary>
        public void MonitorSolverProgress(string remoteLogFile, Action<bool, bool> finished, Action<List<string>, List<string>> fileQueueFinished, Action<string> status)
        {
            caseFolder = RemotePath(remoteLogFile.Substring(0, remoteLogFile.LastIndexOf('/')));
            new Thread(() =>
            {
                SftpClient sftp = null;
                string[] lines = new string[0];
                while (!new[] { "DONE", "FAILED", "TERMINATED" }.Contains(lines.LastOrDefault()))
                {
                    Thread.Sleep(1000);
                    try
                    {
                        sftp = sftp ?? ConnectSftp();
                        if (!sftp.Exists(RemotePath(remoteLogFile)))
                            continue;
                        string log = sftp.ReadAllText(RemotePath(remoteLogFile));
                        lines = log.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        using (StreamReader reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(log))))
                        {
                            string percentage = SolverLogParser.GetSolverStatus(reader);
                            if (percentage.Length > 0)
                                status(percentage);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("Solver progress: " + e.Message);
                        sftp?.Dispose();
                        sftp = null;
                        status("Disconnected");
                    }
                }
                sftp.Dispose();
                if (lines.Last() == "DONE")
                    fileQueueFinished(lines.Where(l => l.StartsWith("FILE ")).Select(l => l.Substring(5)).ToList(), lines.Where(l => l.Contains(":")).ToList());
                finished(lines.Last() == "DONE", lines.Last() == "TERMINATED");
            }).Start();
        }

        /// <summary>Downloads files (relative to the monitored case folder) into localDir, less skippedFiles.</summary>
        public void DownloadFiles(string localDir, string[] files, string[] skippedFiles, Action<bool, string> callback)
        {
            InBackground(() =>
            {
                using (SftpClient sftp = ConnectSftp())
                {
                    foreach (string file in files.Except(skippedFiles))
                    {
                        string localPath = Path.Combine(localDir, file);
                        Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                        using (FileStream stream = File.Create(localPath))
                            sftp.DownloadFile(caseFolder + "/" + file, stream);
                    }
                }
                return () => callback(true, "");
            }, () => callback(false, "DownloadFail"));
        }

        public void DeleteFiles(string remoteFolder, Action<bool, string> callback)
        {
            InBackground(() =>
            {
                bool success = Succeeded(Request("delete", RemotePath(remoteFolder))[0], out string message);
                return () => callback(success, message);
            }, () => callback(false, "ServerUnreachable"));
        }

        /// <summary>The server relays the e-mail that the uploaded JSON file describes.</summary>
        public void SendEmail(string remoteEmailFile, Action<bool, string> callback)
        {
            InBackground(() =>
            {
                bool success = Succeeded(Request("email", RemotePath(remoteEmailFile))[0], out string message);
                return () => callback(success, message);
            }, () => callback(false, "ServerUnreachable"));
        }

        /// <summary>
        /// Stops the analysis of the current case (PathUtility's case folder), whether its job waits or runs;
        /// its monitor then reports it terminated.
        /// </summary>
        public static void TerminateComputations()
        {
            string caseFolder = PathUtility.GetCustomerLinuxCaseFolder();
            if (current == null || caseFolder == null)
                return;
            try
            {
                current.Request("terminate", current.RemotePath(caseFolder));
            }
            catch (Exception e)
            {
                Debug.LogError("Could not stop the analysis: " + e.Message);
            }
        }

        /// <summary>Paths of the code are taken below remoteBaseDir, or below the account's folder when it is empty.</summary>
        private string RemotePath(string path)
            => string.IsNullOrEmpty(remoteBaseDir) ? path.TrimStart('/') : remoteBaseDir.TrimEnd('/') + "/" + path.TrimStart('/');

        private SftpClient ConnectSftp()
        {
            SftpClient sftp = new SftpClient(connectionInfo);
            sftp.Connect();
            return sftp;
        }

        /// <summary>Runs a request on the server, each argument quoted for its shell; returns the reply's lines.</summary>
        private string[] Request(params string[] args)
        {
            using (SshClient ssh = new SshClient(connectionInfo))
            {
                ssh.Connect();
                string command = string.Join(" ", args.Select(a => "'" + (a ?? "").Replace("'", "'\\''") + "'"));
                return ssh.RunCommand(command).Result.TrimEnd('\n').Split('\n');
            }
        }

        private static bool Succeeded(string reply, out string message)
        {
            int space = reply.IndexOf(' ');
            message = space < 0 ? "" : reply.Substring(space + 1).Trim();
            return reply.StartsWith("true");
        }

        /// <summary>Runs work on a new thread, then the callback it returns, or failed when the server can't be reached.</summary>
        private static void InBackground(Func<Action> work, Action failed)
        {
            new Thread(() =>
            {
                Action done;
                try
                {
                    done = work();
                }
                catch (Exception e)
                {
                    Debug.LogError("Server request failed: " + e.Message);
                    done = failed;
                }
                done();
            }).Start();
        }
    }
}
