/*
 * Builds a measurement report grouped into named sections from an AnalysisTemplate and a
 * dictionary of measured values keyed by entry label. The four-argument FromTemplate resolves each
 * entry's axis and point names against the supplied geometry before taking its value. Entries that
 * cannot be resolved become NaN placeholders. The two-argument version merges every found value
 * into one untitled section. JsonConvertibleAnalysis then flattens the nested dictionaries into
 * the array-based SerializableAnalysis.
 */
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using System.Linq;

namespace Oblevan
{
    public class Analysis
    {
        /// <summary>
        /// One result with its kind, unit and the axis or point names it came from; a failed entry
        /// holds NaN, None, None and null parameters.
        /// </summary>
        public class Measurement
        {
            public float value;
            public MeasurementType type;
            public Unit unit;
            public List<string> parameters;

            public Measurement(float value, MeasurementType type, Unit unit, List<string> parameters)
            {
                this.value = value;
                this.type = type;
                this.unit = unit;
                this.parameters = parameters;
            }
        }

        public string name;
        /// <summary>
        /// In the four-argument FromTemplate this counts only entries that got a value, but in the
        /// two-argument one it counts every template entry; as a ushort it wraps to 0 after 65535
        /// increments.
        /// </summary>
        [NonSerialized]
        public ushort numOfEntries;

        // Key: section name
        // Value: entries
        //   Key: Measurement label
        //   Value: Measurement
        public Dictionary<string, Dictionary<string, Measurement>> sections;

        /// <summary>
        /// A null axes or points array acts as empty, so every entry that needs those names becomes
        /// a NaN placeholder.
        /// </summary>
        public static Analysis FromTemplate(AnalysisTemplate template, Dictionary<string, float> measurements, Axis[] axes, Point[] points)
        {
            Dictionary<string, Axis> axesCollection = new Dictionary<string, Axis>();
            if (axes != null)
                for (int i = 0; i < axes.Length; ++i)
                {
                    // A repeated axis or point name makes Dictionary.Add throw ArgumentException.
                    axesCollection.Add(axes[i].name, axes[i]);
                }
            Dictionary<string, Point> pointsCollection = new Dictionary<string, Point>();
            if (points != null)
                for (int i = 0; i < points.Length; ++i)
                {
                    pointsCollection.Add(points[i].name, points[i]);
                }

            Analysis res = new Analysis()
            {
                name = template.name,
                sections = new Dictionary<string, Dictionary<string, Measurement>>()
            };

            foreach (var s in template.sections)
            {
                var secTitle = s.Key;
                var entries = s.Value;

                Dictionary<string, Measurement> currSection = new Dictionary<string, Measurement>();

                foreach (var e in entries)
                {
                    // Entries of any other type, such as None, are left out of the section
                    // entirely.
                    if (e.type == MeasurementType.Angle)
                    {
                        // An Angle entry needs five axis names at parameters 0 to 4; if any is
                        // absent from the axes, the entry is a placeholder and is not counted.
                        if (!axesCollection.TryGetValue(e.parameters[0], out _) ||
                         !axesCollection.TryGetValue(e.parameters[1], out _) ||
                         !axesCollection.TryGetValue(e.parameters[2], out _) ||
                         !axesCollection.TryGetValue(e.parameters[3], out _) ||
                         !axesCollection.TryGetValue(e.parameters[4], out _))
                        {
                            currSection.Add(e.label, new Analysis.Measurement(float.NaN, MeasurementType.None, Unit.None, null));
                        }
                        else
                        {
                            float value;
                            // A label absent from measurements also gives a placeholder, so NaN
                            // can mean either missing geometry or a missing value.
                            if (!measurements.TryGetValue(e.label, out value))
                            {
                                currSection.Add(e.label, new Analysis.Measurement(float.NaN, MeasurementType.None, Unit.None, null));
                            }
                            else
                            {
                                currSection.Add(e.label, new Analysis.Measurement(value, MeasurementType.Angle, UnitHelper.GetUnit(e.unit), e.parameters));
                                res.numOfEntries++;
                            }
                        }
                    }
                    else if (e.type == MeasurementType.DirectedDistance)
                    {
                        // Only two points and the first axis name are checked; parameters 3 and 4
                        // are not looked up here.
                        if (!pointsCollection.TryGetValue(e.parameters[0], out _) ||
                             !pointsCollection.TryGetValue(e.parameters[1], out _) ||
                             !axesCollection.TryGetValue(e.parameters[2], out _))
                        {
                            currSection.Add(e.label, new Analysis.Measurement(float.NaN, MeasurementType.None, Unit.None, null));
                        }
                        else
                        {
                            float value;
                            if (!measurements.TryGetValue(e.label, out value))
                            {
                                currSection.Add(e.label, new Analysis.Measurement(float.NaN, MeasurementType.None, Unit.None, null));
                            }
                            else
                            {
                                currSection.Add(e.label, new Analysis.Measurement(measurements[e.label], MeasurementType.DirectedDistance, UnitHelper.GetUnit(e.unit), e.parameters));
                                res.numOfEntries++;
                            }
                        }
                    }
                    else if (e.type == MeasurementType.RelativeDistance)
                    {
                        // Three point names are checked; the axis names at parameters 3 and 4 are
                        // not looked up here.
                        if (!pointsCollection.TryGetValue(e.parameters[0], out _) ||
                            !pointsCollection.TryGetValue(e.parameters[1], out _) ||
                            !pointsCollection.TryGetValue(e.parameters[2], out _))
                        {
                            currSection.Add(e.label, new Analysis.Measurement(float.NaN, MeasurementType.None, Unit.None, null));
                        }
                        else
                        {
                            float value;
                            if (!measurements.TryGetValue(e.label, out value))
                            {
                                currSection.Add(e.label, new Analysis.Measurement(float.NaN, MeasurementType.None, Unit.None, null));
                            }
                            else
                            {
                                currSection.Add(e.label, new Analysis.Measurement(measurements[e.label], MeasurementType.RelativeDistance, UnitHelper.GetUnit(e.unit), e.parameters));
                                res.numOfEntries++;
                            }
                        }
                    }
                }

                // A section is added even when it is empty; a label repeated within one section
                // throws from Add before this point.
                res.sections.Add(secTitle, currSection);
            }
            return res;
        }

        /// <summary>
        /// Section titles are dropped and all entries go into one section keyed by the empty
        /// string, with null parameters. Labels without a measurement are skipped but still
        /// counted. A label that appears in two template sections throws ArgumentException.
        /// </summary>
        public static Analysis FromTemplate(AnalysisTemplate template, Dictionary<string, float> measurements)
        {
            Analysis res = new Analysis()
            {
                name = "",
                sections = new Dictionary<string, Dictionary<string, Measurement>>()
            };

            res.sections.Add("", new Dictionary<string, Measurement>());

            var currSection = res.sections[""];
            foreach (var s in template.sections)
            {
                var entries = s.Value;

                foreach (var e in entries)
                {
                    float value;
                    if (measurements.TryGetValue(e.label, out value))
                    {
                        currSection.Add(e.label, new Measurement(value, e.type, UnitHelper.GetUnit(e.unit), null));
                    }
                    res.numOfEntries++;
                }
            }
            return res;
        }

        public SerializableAnalysis JsonConvertibleAnalysis()
        {
            SerializableAnalysis res = new SerializableAnalysis();
            res.name = name;

            int sectionCnt = sections.Count;
            res.sections = new SerializableAnalysis.Section[sections.Count];
            // For a dictionary not changed in between, Keys and Values enumerate in the same
            // order, so sectionNames[i] pairs with sectionEntries[i]; the entry arrays below rely
            // on the same pairing.
            string[] sectionNames = sections.Keys.ToArray();
            Dictionary<string, Measurement>[] sectionEntries = sections.Values.ToArray();
            for (int i = 0; i < sectionCnt; ++i)
            {
                res.sections[i] = new SerializableAnalysis.Section();
                res.sections[i].title = sectionNames[i];

                int entryCnt = sectionEntries[i].Count;
                res.sections[i].entries = new SerializableAnalysis.Entry[entryCnt];
                string[] entryNames = sectionEntries[i].Keys.ToArray();
                Measurement[] entries = sectionEntries[i].Values.ToArray();

                for (int j = 0; j < entryCnt; ++j)
                {
                    // NaN placeholder values are copied as they are, and the unit enum is turned
                    // into its shorthand string.
                    res.sections[i].entries[j] = new SerializableAnalysis.Entry()
                    {
                        label = entryNames[j],
                        value = entries[j].value,
                        unit = UnitHelper.GetShorthand(entries[j].unit)
                    };
                }
            }
            return res;
        }
    }
}
