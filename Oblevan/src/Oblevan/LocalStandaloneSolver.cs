using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Oblevan
{
    /// <summary>
    /// Runs the analyzer on this computer: Solver.exe works on the job file of the current working
    /// directory and writes its results and its log (solver_log.txt) there.
    /// </summary>
    public class LocalStandaloneSolver : ISolverRunner
    {
        AnalysisCallback analysisCallback;

        VolumeMeshingCallback volumeMeshingCallback;

        SolverStatusCallback statusCallback;

        Process solverProcess;

        bool terminated;

        /// <summary>Starts the analyzer and returns; the callbacks are called from a worker thread.</summary>
        public void Run(SolverInput input, AnalysisCallback analysisCallback, VolumeMeshingCallback volumeMeshingCallback, SolverStatusCallback statusCallback, bool showConsoleWindow, SshConnection sshConnection = null, DownloadStartedCallback downloadCallback = null)
        {
            this.analysisCallback = analysisCallback;
            this.volumeMeshingCallback = volumeMeshingCallback;
            this.statusCallback = statusCallback;

            var solverStartInfo = new ProcessStartInfo
            {
                FileName = PathUtility.StandaloneSolverPath,
                Arguments = "\"" + PathUtility.GetJobFilePath() + "\"",
                WorkingDirectory = PathUtility.GetLocalWorkingDirectory(),
                WindowStyle = showConsoleWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                CreateNoWindow = !showConsoleWindow
            };
            Debug.Log("Solver command: " + solverStartInfo.FileName + " " + solverStartInfo.Arguments);

            solverProcess = new Process { StartInfo = solverStartInfo };
            solverProcess.Start();

            string logPath = PathUtility.GetSolverLogPath();
            new Thread(() =>
            {
                // The progress is the last STAT line of the solver log.
                string status = string.Empty;
                while (!solverProcess.WaitForExit(250))
                {
                    if (!File.Exists(logPath))
                        continue;
                    using (var reader = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        string latestStatus = SolverLogParser.GetSolverStatus(reader);
                        if (latestStatus != status)
                            statusCallback?.Invoke(status = latestStatus);
                    }
                }
                OnSolverFinished(solverProcess.ExitCode == 0 && !terminated, logPath);
            }) { IsBackground = true }.Start();
        }

        /// <summary>Ends a running analyzer; the run is reported as terminated.</summary>
        public void Stop()
        {
            terminated = true;
            if (solverProcess != null && !solverProcess.HasExited)
                solverProcess.Kill();
        }

        /// <summary>To be ran when the solver process has exited</summary>
        private void OnSolverFinished(bool success, string logPath)
        {
            Debug.Log("Solver exited with the code: " + solverProcess.ExitCode);
            if (success)
            {
                this.analysisCallback.Invoke(true, false, File.ReadAllLines(logPath).ToList());
                this.volumeMeshingCallback.Invoke(true, false);
            }
            else
            {
                this.analysisCallback.Invoke(false, terminated, null);
            }
        }
    }
}
