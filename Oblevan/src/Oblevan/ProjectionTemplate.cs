/*
 * Parses JSON text into a ProjectionTemplate holding labeled entries, each naming a first, second,
 * up and forward axis. Despite the parameter name, Deserialize passes its argument to
 * JObject.Parse, so it must be the JSON content itself, not a file path.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Oblevan
{
    public class ProjectionTemplate
    {
        public List<Entry> entries;

        public static ProjectionTemplate Deserialize(string pathToJson)
        {
            JObject content = JObject.Parse(pathToJson);

            // A missing or different "type" value returns null instead of throwing.
            if ((string)content["type"] != "Oblevan Projection Template")
                return null;

            var template = new ProjectionTemplate();
            template.entries = new List<Entry>();

            // If "entries" is missing, the cast yields null and the foreach throws
            // NullReferenceException. Missing keys inside an entry become null strings.
            foreach (JToken token in (JArray)content["entries"])
            {
                Entry entry = new Entry();
                entry.label = (string)token["label"];
                entry.firstAxis = (string)token["firstAxis"];
                entry.secondAxis = (string)token["secondAxis"];
                entry.upAxis = (string)token["upAxis"];
                entry.forwardAxis = (string)token["forwardAxis"];
                template.entries.Add(entry);
            }

            return template;
        }

        private class TypeCheck
        {
            public string type;
        }

        private class Template
        {
            public List<Entry> entries;
        }

        public class Entry
        {
            public string label;
            public string firstAxis;
            public string secondAxis;
            public string upAxis;
            public string forwardAxis;
        }
    }
}
