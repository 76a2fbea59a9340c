/*
 * Array-based copy of an Analysis, filled by Analysis.JsonConvertibleAnalysis, with each unit
 * stored as its shorthand string.
 */
using System;
using UnityEngine;
namespace Oblevan
{
    [Serializable]
    public class SerializableAnalysis
    {
        [Serializable]
        public class Section
        {
            public string title;
            public Entry[] entries;
        }

        [Serializable]
        public class Entry
        {
            public string label;
            public float value;
            public string unit;
        }

        public string name;

        public Section[] sections;
    }
}
