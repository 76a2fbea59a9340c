/*
 * A solver runner has one Run call taking the solver input, analysis, volume meshing and status
 * callbacks, a console flag, and an optional SSH connection and download-started callback.
 */
using UnityEngine;
using static Oblevan.MessageDisplay;
using Debug = UnityEngine.Debug;

namespace Oblevan
{
    public interface ISolverRunner
    {
        void Run(SolverInput input, AnalysisCallback analysisCallback,
            VolumeMeshingCallback volumeMeshingCallback, SolverStatusCallback statusCallback,
            bool showConsoleWindow, SshConnection sshConnection = null, DownloadStartedCallback downloadStarted = null);
    }
}
