/*
 * Holds the mutable settings of a virtual osteotomy: saw dimensions and angles, split-mesh
 * offsets, wedge size, contact and cut points, and the saw pose. It has no behaviour of its own;
 * other code reads and writes these fields directly.
 */
using UnityEngine;

namespace Oblevan
{
    public class OsteotomyState
    {
        public bool reversed = false;
        public bool isSawPositioned = false;
        public ModelType modelType = ModelType.Analyzed;

        public float virtualSawWidth = 5f;
        public float virtualSawThickness = 0.1f;
        public float virtualSawLength = 25f;
        public float virtualSawTilt = 0f;
        public float virtualSawPan = 0f;
        public float virtualSawRoll = 0f;
        public float virtualSawDepth = 0f;
        public float virtualSawCutOpening = 0f;
        public float virtualSawCutOpeningAngle = 0f;
        public float virtualSawCutPan = 0f;
        public float virtualSawCutPanAngle = 0f;
        public float virtualSawCutRollAngle = 0f;

        public float splitMeshVerticalPos = 0f;
        public float splitMeshHorizontalPos = 0f;
        public float splitMeshDepth = 0f;

        public float wedgeWidth = 0f;
        public float wedgeAngle = 0f;

        public Vector3 sawContactPoint;
        public Vector3 sawContactEntryPoint;
        /// <summary>
        /// Starts as Vector3.up rather than zero, so the normal has unit length before any contact
        /// is set.
        /// </summary>
        public Vector3 sawContactNormal = Vector3.up;
        public Vector3 axisCutPoint;

        public Vector3 splitMeshPosition;

        internal Vector3 sawPosition;
        internal Quaternion sawRotation;
        internal Vector3 rotationDirection;
        internal Vector3 rotationAxisDirection;
    }
}
