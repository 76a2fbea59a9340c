/*
 * Parses the JSON text of an analysis template with Newtonsoft JObject into a name and a map from
 * section title to a list of entries. Each entry keeps its type, label, unit string and a list of
 * parameter names. The order of that list depends on the type, and Analysis.FromTemplate reads it
 * by position.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Oblevan
{
    public class AnalysisTemplate
    {
        private class TypeCheck
        {
            public string type;
        }

        private class Template
        {
            public string name;
            public List<Section> sections;
        }

        private class Section
        {
            public string title;
            public Dictionary<string, List<Entry>> entries;
        }

        /// <summary>
        /// Parameter order: Angle lists five axes; DirectedDistance lists two points then up,
        /// forward and measurement axes; RelativeDistance lists three points then up and forward
        /// axes; None has none.
        /// </summary>
        public class Entry
        {
            public MeasurementType type;
            public string label;
            public string unit;
            public List<string> parameters;
        }

        public string name;

        // Key: section name
        // Value: list of entries in the section
        public Dictionary<string, List<Entry>> sections;

        /// <summary>
        /// The argument is parsed as JSON text, not read as a file path. Returns null when "type"
        /// is not "Oblevan Analysis Template".
        /// </summary>
        public static AnalysisTemplate Deserialize(string pathToJson)
        {
            JObject jAnalysis = JObject.Parse(pathToJson);
            // A missing "type" key converts to null, which fails the comparison, so the method
            // returns null.
            bool isAnalysis = (string)jAnalysis["type"] == "Oblevan Analysis Template";
            if (!isAnalysis)
                return null;

            AnalysisTemplate res = new AnalysisTemplate();

            res.name = (string)jAnalysis["name"];
            // If "sections" is missing or not an array, jSections is null and the foreach throws
            // NullReferenceException.
            JArray jSections = jAnalysis["sections"] as JArray;
            res.sections = new Dictionary<string, List<Entry>>();
            foreach (var section in jSections)
            {
                string secTitle = (string)section["title"];
                JArray entries = section["entries"] as JArray;

                // A repeated section title makes Add throw ArgumentException.
                res.sections.Add(secTitle, new List<Entry>());
                foreach (var entry in entries)
                {
                    MeasurementType type;
                    // The parse is case-sensitive, and on failure type becomes
                    // default(MeasurementType). A numeric string naming no member reaches the
                    // default branch, which logs an error and leaves parameters empty.
                    Enum.TryParse((string)entry["type"], out type);

                    List<string> parameters = new List<string>();
                    switch (type)
                    {
                        case MeasurementType.None:
                            break;
                        case MeasurementType.Angle:
                            // A missing key is stored as a null name rather than throwing.
                            parameters.Add((string)entry["firstAxis"]);
                            parameters.Add((string)entry["secondAxis"]);
                            parameters.Add((string)entry["upAxis"]);
                            parameters.Add((string)entry["forwardAxis"]);
                            parameters.Add((string)entry["measurementAxis"]);
                            break;
                        case MeasurementType.DirectedDistance:
                            parameters.Add((string)entry["firstPoint"]);
                            parameters.Add((string)entry["secondPoint"]);
                            parameters.Add((string)entry["upAxis"]);
                            parameters.Add((string)entry["forwardAxis"]);
                            parameters.Add((string)entry["measurementAxis"]);
                            break;
                        case MeasurementType.RelativeDistance:
                            parameters.Add((string)entry["firstPoint"]);
                            parameters.Add((string)entry["secondPoint"]);
                            parameters.Add((string)entry["thirdPoint"]);
                            parameters.Add((string)entry["upAxis"]);
                            parameters.Add((string)entry["forwardAxis"]);
                            break;
                        default:
                            Debug.LogError("Measurement type missing or mistyped");
                            break;
                    }

                    // The entry is added even after the default branch has logged an error.
                    AnalysisTemplate.Entry e = new Entry()
                    {
                        type = type,
                        label = (string)(entry)["label"],
                        unit = (string)(entry)["unit"],
                        parameters = parameters
                    };
                    res.sections[secTitle].Add(e);
                }
            }

            return res;
        }
    }
}
