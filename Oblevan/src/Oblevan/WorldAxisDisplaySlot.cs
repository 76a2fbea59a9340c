/*
 * Keeps a pole mesh lined up with an Axis in world space. The object sits at the axis start and
 * faces along the axis direction. Changing either end updates the axis, re-aims the object and
 * resizes the pole mesh to the axis length.
 */
using UnityEngine;

namespace Oblevan{
    public class WorldAxisDisplaySlot : AxisDisplaySlot{
        #region Members
        public Vector3 start{
            get{ return axis.start; }
            set{
                axis.start = value;
                // The object's origin is the axis start, so it follows start; moving start also
                // changes the direction and the length.
                gameObject.transform.position = axis.start;
                gameObject.transform.forward = axis.direction;
                MeshUtility.SetPoleMeshLength(filter.sharedMesh, axis.length);
            }
        }
        public Vector3 end{
            get{ return axis.end; }
            set{
                axis.end = value;
                // Only the orientation and length need updating, because moving end leaves start,
                // and so the position, unchanged.
                gameObject.transform.forward = axis.direction;
                MeshUtility.SetPoleMeshLength(filter.sharedMesh, axis.length);
            }
        }
        #endregion
        #region Constructors
        public WorldAxisDisplaySlot(Axis axis, Transform parent, Material material, string name = null, Mesh mesh = null) :
        base(axis, parent, material, name, mesh, false) {
            gameObject.transform.position = axis.start;
            gameObject.transform.forward = axis.direction;
        }
        #endregion
    }
}
