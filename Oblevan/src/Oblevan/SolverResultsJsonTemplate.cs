/*
 * Mirrors the solver's result JSON and parses it with Newtonsoft.Json. The JSON is a root object
 * with a "solver" section holding the version, two integer thresholds and a list of output meshes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblevan
{
    public class SolverResultsJsonTemplate
    {
        public class Root
        {
            /// <summary>
            /// Stays null when the JSON has no "solver" key, which ResultParser turns into a null
            /// output.
            /// </summary>
            public Solver solver;
        }

        public class Solver
        {
            public string solverVersion;
            public int thresholdAir;
            public int thresholdBone;
            public List<Mesh> meshes;
        }

        public class Mesh
        {
            public string meshPath;
            public string name; // Not needed for BL, derived from filename
            public string annotationPath;
        }

        public static SolverResultsJsonTemplate.Root Deserialize(string jsonText)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<SolverResultsJsonTemplate.Root>(jsonText);
        }
    }
}
