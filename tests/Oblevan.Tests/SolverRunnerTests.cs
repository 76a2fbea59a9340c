using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Oblevan.Tests
{
    public class SolverRunnerTests
    {
        /// <summary>
        /// Starts LocalStandaloneSolver on a fresh working directory as FlowController.RunSolver fills it,
        /// with the analyzer that the build placed at 001's Oblevan_Data/Solver; stop decides whether the
        /// run is stopped at once. Returns the callbacks' arguments.
        /// </summary>
        static (bool success, bool terminated, List<string> messages, bool volumeMeshed) Run(string product, bool stop = false)
        {
            typeof(PathUtility).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new PathUtility(), null);
            PathUtility.CreateWorkingDirectory(Guid.NewGuid().ToString("N"));
            SolverTests.WriteCase(PathUtility.GetJobFilePath(), product);

            var result = (success: false, terminated: false, messages: (List<string>)null, volumeMeshed: false);
            var done = new ManualResetEventSlim();
            var solver = new LocalStandaloneSolver();
            solver.Run(new SolverInput(),
                (success, terminated, messages) => { result = (success, terminated, messages, result.volumeMeshed); if (!success) done.Set(); },
                (success, terminated) => { result.volumeMeshed = success; done.Set(); },
                status => { }, false);
            if (stop)
                solver.Stop();
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            return result;
        }

        [Fact]
        public void AnalyzerRunReportsItsResults()
        {
            var result = Run("OrthoAnkle");
            Assert.True(result.success && result.volumeMeshed);
            Assert.Contains("STAT: 100", result.messages);
            Assert.True(File.Exists(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "resultMeshes/resultMeshes.dmesh")));
        }

        [Fact]
        public void StoppedAnalyzerReportsATerminatedRun()
        {
            var result = Run("OrthoAnkle", stop: true);
            Assert.False(result.success);
            Assert.True(result.terminated);
        }

        [Fact]
        public void FailingAnalyzerReportsAFailedRun()
        {
            var result = Run("Shoulder");
            Assert.False(result.success || result.terminated);
        }
    }
}
