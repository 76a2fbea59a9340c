/*
 * A single named point with fit and model settings. It converts to an Oblevan.Point for display
 * with x and y swapped, and serializes into a DMeshObject labelled "point".
 */
using UnityEngine;

namespace Oblevan.DMesh
{
    public class Point
    {
        public string name;
        public string parent;
        public FitType fitType;
        public Vector3 point;
        public bool valid;
        public bool visible;
        public ModelState modelState;
        public float[] modelParams;

        public enum FitType
        {
            None,
            Ellipsoid,
            Landmark
        }

        public Point() { }

        /// <summary>
        /// Copies every field and gives modelParams a new array; the source's modelParams must not
        /// be null.
        /// </summary>
        public Point(Point point)
        {
            this.name = point.name;
            this.parent = point.parent;
            this.point = point.point;
            this.valid = point.valid;
            this.visible = point.visible;
            this.fitType = point.fitType;
            this.modelState = point.modelState;
            this.modelParams = new float[point.modelParams.Length];
            System.Array.Copy(point.modelParams, this.modelParams, this.modelParams.Length);
        }

        /// <summary>
        /// Carries over only name, point and visible, then flips the new object's handedness; this
        /// instance is left unchanged.
        /// </summary>
        public Oblevan.Point ToPoint()
        {
            var point = new Oblevan.Point()
            {
                name = this.name,
                point = this.point,
                visible = this.visible
            };

            point.FlipHandednessXY();

            return point;
        }

        public void FlipHandednessXY()
        {
            point = new Vector3(point.y, point.x, point.z);
        }

        /// <summary>
        /// Writes name, the point as three floats, and valid as an 8-byte 0 or 1.
        /// </summary>
        public DMeshObject ToDMeshObject()
        {
            return new DMeshObject("point",
                DMeshField.StringField("name", name),
                DMeshField.ArrayField("point", new float[] { point.x, point.y, point.z }),
                DMeshField.ValueField("valid", System.Convert.ToInt64(valid))
            );
        }
    }
}
