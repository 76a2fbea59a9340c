/*
 * Axis display whose GameObject sits at the axis start and is rotated so its local Z axis points
 * along the axis, with a fixed up vector setting its roll. Setting start or end writes the axis,
 * re-aims the object with LookRotation, and resizes the pole mesh to the new axis length through
 * MeshUtility.
 */
using UnityEngine;

namespace Oblevan
{
    public class LocalAxisDisplaySlot : AxisDisplaySlot
    {
        // Parameters
        private readonly Vector3 up;

        public Vector3 start
        {
            get => axis.start;
            set
            {
                axis.start = value;
                // The object is anchored at start, so only this setter moves it.
                gameObject.transform.localPosition = axis.start;
                gameObject.transform.localRotation = Quaternion.LookRotation(localDirection, up);
                MeshUtility.SetPoleMeshLength(filter.sharedMesh, axis.length);
            }
        }

        public Vector3 end
        {
            get => axis.end;
            set
            {
                // Moving the end leaves the position at start; only the rotation and the mesh
                // length change.
                axis.end = value;
                gameObject.transform.localRotation = Quaternion.LookRotation(localDirection, up);
                MeshUtility.SetPoleMeshLength(filter.sharedMesh, axis.length);
            }
        }

        /// <summary>
        /// The local-space rotation, relative to its parent,
        /// necessary for the attached component to be able to thread
        /// over the positive Z-axis.
        /// </summary>
        public Quaternion localRotation => gameObject.transform.localRotation;

        public LocalAxisDisplaySlot(Axis axis, Transform parent, Material material, string name = null, 
        Mesh mesh = null, Vector3? up = null) : 
            base(axis, parent, material, name, mesh)
        {
            // When no up vector is given, world up is used for every later LookRotation.
            this.up = up ?? Vector3.up;
            // Places and aims the object once at construction, because the base constructor leaves
            // its transform untouched.
            this.gameObject.transform.localPosition = axis.start;
            this.gameObject.transform.localRotation = Quaternion.LookRotation(localDirection, this.up);
        }   
    }
}
