/*
 * Reads the solver's result JSON from disk and copies its solver section into a SolverOutput.
 * resultMeshesPath is left unset here for the caller to fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Oblevan
{
    public class ResultParser
    {
        public static SolverOutput ParseSolverOutputs(string resultJsonPath)
        {
            // File.ReadAllText throws if the path does not exist; nothing here catches it.
            string jsonText = File.ReadAllText(resultJsonPath);
                
            SolverResultsJsonTemplate.Root root = SolverResultsJsonTemplate.Deserialize(jsonText);
            // A JSON without a "solver" section yields null rather than an empty output.
            if (root.solver == null)
            {
                return null;
            }

            SolverResultsJsonTemplate.Solver result = root.solver;
            return new SolverOutput()
            {
                version = result.solverVersion,
                thresholdAir = result.thresholdAir,
                thresholdBone = result.thresholdBone,
                meshes = result.meshes
            };
        }
    }

    [Serializable]
    public class SolverOutput
    {
        public string version;
        public int thresholdAir;
        public int thresholdBone;
        /// <summary>
        /// Holds the same list object the parser built, not a copy.
        /// </summary>
        public List<SolverResultsJsonTemplate.Mesh> meshes;
        public string resultMeshesPath;
    }
}
