/*
 * Holds everything tied to one bone mesh: its Unity objects and meshes, native handles for the
 * whole, split and tetrahedral meshes, axis and point display slots, and its attached bones.
 * Conversions between world and local space all go through parentObject's transform, so stored
 * local-space data follows that parent rather than gameObject.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Oblevan
{
    public class BoneMeshObject
    {
        public string name;
        public int index;
        public Mesh meshWithNormalizedPosition;
        public Matrix4x4 normalizedTransform;
        public GameObject gameObject;
        public GameObject parentObject;
        public GameObject meshObject0;
        public GameObject meshObject1;
        public Mesh splitMesh0;
        public Mesh splitMesh1;
        public Material boneMaterial0;
        public Material boneMaterial1;
        public Vector3 centerPosition;
        /// <summary>
        /// Native handles kept alongside the Unity meshes; nothing in this class allocates or frees
        /// them.
        /// </summary>
        public IntPtr meshPtr;
        public IntPtr splitMesh0Ptr;
        public IntPtr splitMesh1Ptr;
        public IntPtr tetraMeshPtr;
        public IntPtr tetraSplitMesh0Ptr;
        public IntPtr tetraSplitMesh1Ptr;
        public IntPtr transformedMeshPtr;

        public LocalAxisDisplaySlot mainAxis;
        public LocalAxisDisplaySlot secondaryAxis;

        public LocalAxisDisplaySlot splitAxis0;
        public LocalAxisDisplaySlot splitAxis1;


        public PointDisplaySlot distalTip;
        public PointDisplaySlot proximalEnd;

        public Vector3 axisEnter;
        public Vector3 axisExit;

        /// <summary>
        /// Returns secondaryAxis when useSecondaryAxis is set and mainAxis otherwise, so code
        /// reading axis follows a switch without swapping references.
        /// </summary>
        public LocalAxisDisplaySlot axis
        {
            get
            {
                if (!useSecondaryAxis)
                {
                    return mainAxis;
                }
                else
                {
                    return secondaryAxis;
                }
            }
        }

        public bool isVisible
        {
            get { return visible; }
            // Keeps the cached flag and the object's active state in step; gameObject must be
            // assigned before setting, or this throws.
            set
            {
                visible = value;
                gameObject.SetActive(value);
            }
        }

        public MeshCollider collider;
        public List<BoneMeshObject> attachedBones = new List<BoneMeshObject>();

        public bool useSecondaryAxis;

        private bool visible;
        internal bool isStatic = false;

        #region BoneMeshObject conversion functions
        public Vector3 PointToWorldSpace(Vector3 point)
        {
            return parentObject.transform.TransformPoint(point);
        }

        /// <summary>
        /// Left-multiplies by the parent's world rotation, turning a rotation given in parent space
        /// into a world rotation; unlike the point conversions, position and scale play no part.
        /// </summary>
        public Quaternion RotationToWorldSpace(Quaternion quaternion)
        {
            return parentObject.transform.rotation * quaternion;
        }

        public Vector3 PointToLocalSpace(Vector3 point)
        {
            return parentObject.transform.InverseTransformPoint(point);
        }

        public Vector3 DirectionToWorldSpace(Vector3 direction)
        {
            return parentObject.transform.TransformDirection(direction);
        }

        public Vector3 DirectionToLocalSpace(Vector3 direction)
        {
            return parentObject.transform.InverseTransformDirection(direction);
        }
        #endregion
    }
}
