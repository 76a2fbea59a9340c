using Oblevan;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// Contains a list of which axes correspond to the up, down, left and right direction in a roentgen projection.
    /// 
    /// NOTE: We use a system containing dictionaries instead of directly using static fields since
    /// angiograms typically contain a variable amount of views which would
    /// be difficult to manage in a class
    /// </summary>
    public class RoentgenProjection
    {
        //the piece of the viewing angle dictionary
        public class Projection
        {
            public string firstAxis;
            public string secondAxis;
            public string upAxis;
            public string forwardAxis;

            public Projection(string firstAxis, string secondAxis, string upAxis, string forwardAxis)
            {
                this.firstAxis = firstAxis;
                this.secondAxis = secondAxis;
                this.upAxis = upAxis;
                this.forwardAxis = forwardAxis;
            }
        }
        

        public Dictionary<string, Projection> entries; //((label, entry)
        /// <summary>
        /// Keeps only template entries whose four axis names all exist in axes; with null axes the
        /// result is empty.
        /// </summary>
        public static RoentgenProjection FromTemplate(ProjectionTemplate template, Axis[] axes)
        {
            // Convert axes to a dictionary to increase performance
            Dictionary<string, Axis> axisMap = new Dictionary<string, Axis>();

            if (axes != null)
            {
                for (int i = 0; i < axes.Length; i++)
                {
                    // Two axes with the same name throw ArgumentException.
                    axisMap.Add(axes[i].name, axes[i]);
                }
            }

            // This empty dictionary is always replaced below.
            var view = new RoentgenProjection { entries = new Dictionary<string, Projection>() };
            var projections = new Dictionary<string, Projection>();

            foreach (ProjectionTemplate.Entry entry in template.entries)
            {
                if
                  (
                    axisMap.TryGetValue(entry.firstAxis, out _) &&
                    axisMap.TryGetValue(entry.secondAxis, out _) &&
                    axisMap.TryGetValue(entry.upAxis, out _) &&
                    axisMap.TryGetValue(entry.forwardAxis, out _)
                  )
                    projections.Add(entry.label, new Projection(entry.firstAxis, entry.secondAxis, entry.upAxis, entry.forwardAxis));
            }

            view.entries = projections;
            
            return view;
        }

        /// <summary>
        /// Flattens entries into an array for serialization.
        /// </summary>
        public SerializableProjection JsonConvertibleProjection()
        {
            SerializableProjection json = new SerializableProjection();

            int _count = entries.Count;
            json.entries = new SerializableProjection.Entry[_count];

            // Keys and Values enumerate in matching order, so index i pairs each label with its
            // own projection.
            string[] labels = entries.Keys.ToArray();
            Projection[] views = entries.Values.ToArray();

            for (int i = 0; i < _count; i++)
            {
                json.entries[i] = new SerializableProjection.Entry { 
                    label = labels[i], 
                    firstAxis = views[i].firstAxis, 
                    secondAxis = views[i].secondAxis,
                    upAxis = views[i].upAxis,
                    forwardAxis = views[i].forwardAxis
                };
            }

            return json;
        }
    }

    [Serializable]
    public class SerializableProjection
    {
        [Serializable]
        public class Entry
        {
            public string label;
            public string firstAxis;
            public string secondAxis;
            public string upAxis;
            public string forwardAxis;
        }

        public Entry[] entries;
    }   
}
