/*
 * Holds one axis of the DMesh data: two end points plus fit, trim, union and model settings, with
 * a deep-copy constructor. It converts to an Oblevan.Axis for display, swapping x and y on the
 * way, and serializes itself into a DMeshObject labelled "axis" that DMeshConvert.ToByteArray can
 * write.
 */
using UnityEngine;

namespace Oblevan.DMesh
{
    public class Axis
    {
        public string name;
        public string parent;
        public Vector3 start;
        public Vector3 end;
        public bool valid;
        public bool visible;
        public FitType fitType;
        public TrimMode trimMode;
        public ModelState modelState;
        public UnionType unionType;
        public float[] modelParams;

        public enum FitType
        {
            None,
            Longitudinal,
            Ellipsoid,
            Cylinder,
            Perpendicular,
        }

        public enum TrimMode
        {
            None,
            Intersection,
            Maximum
        }

        public enum UnionType
        {
            Combined,
            Lower,
            Upper
        }

        public Axis() { }

        /// <summary>
        /// Copies every field and gives modelParams a new array, so edits to the copy don't reach
        /// the source. The source's modelParams must not be null, because its Length is read.
        /// </summary>
        public Axis(Axis axis)
        {
            name = axis.name;
            parent = axis.parent;
            start = axis.start;
            end = axis.end;
            valid = axis.valid;
            visible = axis.visible;
            fitType = axis.fitType;
            trimMode = axis.trimMode;
            modelState = axis.modelState;
            unionType = axis.unionType;
            modelParams = new float[axis.modelParams.Length];
            System.Array.Copy(axis.modelParams, modelParams, modelParams.Length);
        }

        /// <summary>
        /// Only name, start, end and visible carry over. The new object's FlipHandednessXY runs
        /// before it is returned, and this instance's points stay as they are.
        /// </summary>
        public Oblevan.Axis ToAxis()
        {
            var axis = new Oblevan.Axis()
            {
                name = this.name,
                start = this.start,
                end = this.end,
                visible = this.visible
            };

            axis.FlipHandednessXY();

            return axis;
        }

        /// <summary>
        /// Swaps x and y of both points, so start (1, 2, 3) becomes (2, 1, 3); calling it twice
        /// restores the original.
        /// </summary>
        public void FlipHandednessXY()
        {
            start = new Vector3(start.y, start.x, start.z);
            end = new Vector3(end.y, end.x, end.z);
        }

        /// <summary>
        /// Writes only name, the six floats start.xyz then end.xyz, and valid as an 8-byte 0 or 1;
        /// the other fields are not serialized.
        /// </summary>
        public DMeshObject ToDMeshObject()
        {
            return new DMeshObject("axis",
                DMeshField.StringField("name", name),
                DMeshField.ArrayField("vertices", new float[] { start.x, start.y, start.z, end.x, end.y, end.z }),
                DMeshField.ValueField("valid", System.Convert.ToInt64(valid))
            );
        }
    }
}
