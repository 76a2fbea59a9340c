/*
 * Runs the solver on a written case, then measures its result's axes and points again through a
 * remeasurement file, expecting the solver's measurements back unchanged, and after one axis is
 * turned, a changed angle and an unchanged length. Remeasure reads the shared dictionaries at each
 * call, so an edit made before a call shows up in its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Oblevan.DMesh;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    public class RemeasurementTests
    {
        [Fact]
        public void RotatedBoneAxisChangesTheRemeasuredAngle()
        {
            // Runs PathUtility's private Awake by reflection, as Unity would on the component,
            // before the working directory calls below use it.
            typeof(PathUtility).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new PathUtility(), null);
            // A fresh GUID name gives each run its own working directory.
            PathUtility.CreateWorkingDirectory(Guid.NewGuid().ToString("N"));
            SolverTests.WriteCase(PathUtility.GetJobFilePath());
            // The solver must exit with 0 before its result file is read.
            Assert.Equal(0, SolverTests.RunSolver(PathUtility.GetJobFilePath()));
            string results = Path.Combine(PathUtility.GetLocalWorkingDirectory(), "resultMeshes/resultMeshes.dmesh");
            Dictionary<string, DMesh.Axis> measurementAxes = Reader.ReadAxes(results).ToDictionary(a => a.name);
            Dictionary<string, DMesh.Point> measurementPoints = Reader.ReadPoints(results).ToDictionary(p => p.name);
            Dictionary<string, string> jsonFiles = Reader.ReadJsonFiles(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "jsonFiles.dmesh"));

            // The file as OsteotomyView.UpdateMeasurements writes it: the axes, the points, then each analysis template.
            Dictionary<string, float> Remeasure()
            {
                DMeshObject[] dMeshObjects = measurementAxes.Values.Select(axis => axis.ToDMeshObject())
                    .Concat(measurementPoints.Values.Select(point => point.ToDMeshObject()))
                    .Append(new DMeshObject("analysisTemplate", new DMeshField[] { DMeshField.StringField("content", jsonFiles["AnkleAnalysis.json"]) })).ToArray();
                string file = PathUtility.GetLocalWorkingDirectory() + "/remeasurement.dmesh";
                DMesh.Writer.Write(file, dMeshObjects);
                return Remeasurement.Run(file);
            }

            Dictionary<string, float> original = Reader.ReadMeasurements(results);
            Dictionary<string, float> unmoved = Remeasure();
            // Untouched geometry must give the same measurement names and values, to four decimal
            // places.
            Assert.Equal(original.Keys, unmoved.Keys);
            foreach (var measurement in original)
                Assert.Equal(measurement.Value, unmoved[measurement.Key], 4);

            // The talus turned by 30 degrees about the tibia's measurement axis.
            DMesh.Axis talus = measurementAxes["talus_axis_0"], tibia = measurementAxes["tibia_axis_2"];
            // The talus axis keeps its start and length; only its direction turns 30 degrees about
            // the tibia axis' direction.
            talus.end = talus.start + Quaternion.AngleAxis(30, tibia.end - tibia.start) * (talus.end - talus.start);
            Dictionary<string, float> moved = Remeasure();
            // Math.Abs accepts either sign of the change, to three decimal places.
            Assert.Equal(30f, Math.Abs(moved["Tibiotalar angle"] - original["Tibiotalar angle"]), 3);
            // The tibia length does not use the talus axis, so it must not change.
            Assert.Equal(original["Tibia length"], moved["Tibia length"], 4);
        }
    }
}
