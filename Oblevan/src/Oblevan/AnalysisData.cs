/*
 * Groups an analysis's measurement entries with its named axes and points, each dictionary keyed
 * by a string name.
 */
using System.Collections.Generic;

namespace Oblevan
{
    public class AnalysisData
    {
        public List<AnalysisTemplate.Entry> measurements = new List<AnalysisTemplate.Entry>();
        public Dictionary<string, DMesh.Axis> axes = new Dictionary<string, DMesh.Axis>();
        public Dictionary<string, DMesh.Point> points = new Dictionary<string, DMesh.Point>();
    }
}
