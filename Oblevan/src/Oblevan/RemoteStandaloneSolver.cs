using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// The simplest connection method, where the BoneLogic desktop app will handle file transfer and solver running manually via SSH.
    /// </summary>
    public class RemoteStandaloneSolver : ISolverRunner
    {
        AnalysisCallback analysisCallback;

        VolumeMeshingCallback volumeMeshingCallback;

        DownloadStartedCallback downloadCallback;

        SshConnection sshConnection;

        SolverStatusCallback statusCallback;

        /// <summary>Runs the segmentation on a remote machine</summary>
        public void Run(SolverInput input, AnalysisCallback analysisCallback, VolumeMeshingCallback volumeMeshingCallback, SolverStatusCallback statusCallback, bool showConsoleWindow, SshConnection sshConnection, DownloadStartedCallback downloadCallback)
        {
            // Setting up the variables for the class
            this.analysisCallback = analysisCallback;
            this.volumeMeshingCallback = volumeMeshingCallback;
            this.sshConnection = sshConnection;
            this.downloadCallback = downloadCallback;
            this.statusCallback = statusCallback;

            PathUtility.GetSolverInputFilePath();
            PathUtility.GetSolverOutputFilePath();
            sshConnection.UploadFiles(new string[] { PathUtility.GetJobFilePath() }, PathUtility.GetLinuxJobFolder(), OnJobFileUploadReady);
        }

        /// <summary>To be ran after job file has been uploaded to remote server, monitors the solver and downloads results when ready</summary>
        private void OnJobFileUploadReady(bool success, string message)
        {
            if (!success)
            {
                Debug.LogError("Job file upload failed: " + message);
                NotificationUtility.IssueError("AnalysisFail");
                this.analysisCallback.Invoke(false, false, null);
                return;
            }

            Debug.Log("Job uploaded");

            // Monitoring solver progress
            sshConnection.MonitorSolverProgress(
                PathUtility.GetCurrentCaseRemoteLogFile(),
                OnSolverFinished,
                OnFileQueueFinished,
                (string status) => { statusCallback?.Invoke(status); });
        }

        /// <summary>To be ran when the file queue list has been filled with solver results to be downloaded</summary>
        private void OnFileQueueFinished(List<string> fileQueue, List<string> solverMessages)
        {
            if (fileQueue.Contains("solverOutput.json"))
            {
                string remotePath = PathUtility.GetLocalWorkingDirectory();

                // Create the local result folder
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(remotePath, "resultMeshes")))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(remotePath, "resultMeshes"));
                }

                downloadCallback.Invoke();
                statusCallback = null;

                sshConnection.DownloadFiles(remotePath, fileQueue.ToArray(), Array.Empty<string>(), 
                    (bool downloadSuccess, string downloadMessage) =>
                {
                    if (downloadSuccess)
                    {
                        Debug.Log("Finished downloading analysis");
                        this.analysisCallback.Invoke(true, false, solverMessages);
                        this.volumeMeshingCallback.Invoke(true, false);
                    }
                    else
                    {
                        NotificationUtility.IssueInformation(downloadMessage);
                        this.analysisCallback.Invoke(false, false, null);
                    }
                });
            }
            else
            {
                NotificationUtility.IssueError("AnalysisFail");
                this.analysisCallback.Invoke(false, false, null);
            }
        }

        /// <summary>To be ran when the solver process has finished</summary>
        private void OnSolverFinished(bool success, bool terminated)
        {
            if (!success)
            {
                if (terminated)
                {
                    this.analysisCallback.Invoke(false, true, null);
                }
                else
                {
                    NotificationUtility.IssueError("AnalysisFail");
                    this.analysisCallback.Invoke(false, false, null);
                }
            }
        }
    }
}
