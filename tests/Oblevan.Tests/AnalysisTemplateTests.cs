/*
 * Checks how analysis and projection templates read from JSON are matched against a fixed set of
 * axes and points to build an analysis or a projection preset. Both tests share the axes a, b, c
 * and the points p, q, r, so any other name, such as x, counts as missing. An entry keeps its
 * measured value only when the names it checks exist and a value was measured for its label.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Oblevan.Tests
{
    public class AnalysisTemplateTests
    {
        /// <summary>
        /// The axes and points that the templates' names are matched against; only each one's name
        /// is set.
        /// </summary>
        static readonly Axis[] axes = new[] { "a", "b", "c" }.Select(name => new Axis { name = name }).ToArray();
        static readonly Point[] points = new[] { "p", "q", "r" }.Select(name => new Point { name = name }).ToArray();

        /// <summary>
        /// Each measurement type keeps its value when the axes and points it checks exist and the analyzer measured it;
        /// a missing name or value leaves NaN of type None. Directed distances check their first three names only.
        /// </summary>
        [Fact]
        public void TemplateEntriesTakeTheMeasuredValuesOfExistingAxesAndPoints()
        {
            // "angle" names existing axes and has a value; "missing axis" measures along axis x;
            // "distance" and "ratio" name x only after their first three names, so they still keep
            // their values; "not measured" names existing axes but has no value below.
            const string json = @"{ ""type"": ""Oblevan Analysis Template"", ""name"": ""Test"", ""sections"": [
                { ""title"": ""S"", ""entries"": [
                    { ""type"": ""Angle"", ""label"": ""angle"", ""unit"": ""DEGREES"", ""firstAxis"": ""a"", ""secondAxis"": ""b"", ""upAxis"": ""c"", ""forwardAxis"": ""a"", ""measurementAxis"": ""b"" },
                    { ""type"": ""Angle"", ""label"": ""missing axis"", ""unit"": ""DEGREES"", ""firstAxis"": ""a"", ""secondAxis"": ""b"", ""upAxis"": ""c"", ""forwardAxis"": ""a"", ""measurementAxis"": ""x"" },
                    { ""type"": ""DirectedDistance"", ""label"": ""distance"", ""unit"": ""MILLIMETER"", ""firstPoint"": ""p"", ""secondPoint"": ""q"", ""upAxis"": ""a"", ""forwardAxis"": ""x"", ""measurementAxis"": ""x"" },
                    { ""type"": ""RelativeDistance"", ""label"": ""ratio"", ""unit"": ""NONE"", ""firstPoint"": ""p"", ""secondPoint"": ""q"", ""thirdPoint"": ""r"", ""upAxis"": ""x"", ""forwardAxis"": ""x"" },
                    { ""type"": ""RelativeDistance"", ""label"": ""not measured"", ""unit"": ""NONE"", ""firstPoint"": ""p"", ""secondPoint"": ""q"", ""thirdPoint"": ""r"", ""upAxis"": ""a"", ""forwardAxis"": ""a"" } ] } ] }";
            // Values are keyed by entry label: "not measured" has no value, and "missing axis" has
            // one that must still give way to NaN because its axis is missing.
            var measured = new Dictionary<string, float> { { "angle", 12 }, { "missing axis", 1 }, { "distance", 3 }, { "ratio", 0.5f } };

            Analysis analysis = Analysis.FromTemplate(AnalysisTemplate.Deserialize(json), measured, axes, points);

            Dictionary<string, Analysis.Measurement> section = analysis.sections["S"];
            Assert.Equal((12f, MeasurementType.Angle, Unit.Degrees), (section["angle"].value, section["angle"].type, section["angle"].unit));
            Assert.Equal((3f, MeasurementType.DirectedDistance, Unit.Millimeter), (section["distance"].value, section["distance"].type, section["distance"].unit));
            Assert.Equal((0.5f, MeasurementType.RelativeDistance), (section["ratio"].value, section["ratio"].type));
            // The parameters keep all five names in template order, the three points and then the
            // up and forward axes, including the x that was never checked.
            Assert.Equal(new[] { "p", "q", "r", "x", "x" }, section["ratio"].parameters);
            foreach (string label in new[] { "missing axis", "not measured" })
                Assert.True(float.IsNaN(section[label].value) && section[label].type == MeasurementType.None);
            // Only the three entries that kept a value are counted; the two NaN entries stay in
            // the section but are not counted.
            Assert.Equal(3, analysis.numOfEntries);
        }

        [Fact]
        public void ProjectionPresetsNeedAllFourAxes()
        {
            // AP names only existing axes, while Lateral's forward axis x does not exist, so only
            // AP should become a preset.
            const string json = @"{ ""type"": ""Oblevan Projection Template"", ""entries"": [
                { ""label"": ""AP"", ""firstAxis"": ""a"", ""secondAxis"": ""b"", ""upAxis"": ""a"", ""forwardAxis"": ""c"" },
                { ""label"": ""Lateral"", ""firstAxis"": ""a"", ""secondAxis"": ""b"", ""upAxis"": ""a"", ""forwardAxis"": ""x"" } ] }";

            RoentgenProjection projection = RoentgenProjection.FromTemplate(ProjectionTemplate.Deserialize(json), axes);

            Assert.Equal(new[] { "AP" }, projection.entries.Keys);
            Assert.Equal("c", projection.entries["AP"].forwardAxis);
            // Without axes, no preset can pass the check, so the entries are empty rather than
            // failing.
            Assert.Empty(RoentgenProjection.FromTemplate(ProjectionTemplate.Deserialize(json), null).entries);
        }
    }
}
