/*
 * A volume mesh made of vertices, a flat element index array read in groups of four, and a region
 * array. It provides a deep copy, an x/y swap, element reordering, and serialization into a
 * DMeshObject labelled "volume mesh".
 */
using UnityEngine;
using System;

namespace Oblevan.DMesh
{
    public class VolumeMesh
    {
        public string name;
        public Vector3[] vertices;
        public int[] elements;
        public int[] regions;

        public VolumeMesh() { }

        /// <summary>
        /// Each of the three arrays is copied into a new one, so the copy can be flipped without
        /// altering the source.
        /// </summary>
        public VolumeMesh(VolumeMesh volumeMesh)
        {
            name = volumeMesh.name;
            vertices = new Vector3[volumeMesh.vertices.Length];
            Array.Copy(volumeMesh.vertices, vertices, vertices.Length);
            elements = new int[volumeMesh.elements.Length];
            Array.Copy(volumeMesh.elements, elements, elements.Length);
            regions = new int[volumeMesh.regions.Length];
            Array.Copy(volumeMesh.regions, regions, regions.Length);
        }

        public void FlipHandednessXY()
        {
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = new Vector3(vertices[i].y, vertices[i].x, vertices[i].z);
        }

        /// <summary>
        /// Swaps the first and third index of each group of four, so {a, b, c, d} becomes {c, b, a,
        /// d}. Swapping two indices reverses a group's orientation, just as the x/y reflection
        /// does. The array length is expected to be a multiple of four.
        /// </summary>
        public void FlipElementOrder()
        {
            for (int i = 0; i < elements.Length; i += 4)
            {
                var temp = elements[i];
                elements[i] = elements[i + 2];
                elements[i + 2] = temp;
            }
        }

        public DMeshObject ToDMeshObject()
        {
            return new DMeshObject("volume mesh",
                DMeshField.StringField("name", name),
                DMeshField.Vector3ArrayField("vertices", vertices),
                DMeshField.ArrayField("elements", elements),
                DMeshField.ArrayField("regions", regions)
            );
        }
    }
}
