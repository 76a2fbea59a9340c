using UnityEngine;

namespace Oblevan{
    /// <summary>
    /// Draws a point as a sphere at the point's position; the stored point is not updated by Move.
    /// </summary>
    public class PointDisplaySlot{
        #region Members Display
        private readonly GameObject gameObject;
        private readonly MeshFilter filter;
        private readonly MeshRenderer renderer;
        public Material material{
            get{ return renderer.material; }
            set {
                // Swapping the material would lose the current color, so it is saved first and
                // applied to the new material.
                var save = color;
                renderer.material = value;
                color = save;
            }
        }
        public Color color{
            // Reads through renderer.material, which gives this renderer its own instance, so
            // coloring one point leaves others sharing the material unchanged.
            get{ return renderer.material.color; }
            set {
                renderer.material.color = value;
            }
        }
        public bool isVisible{
            get{ return renderer.enabled;}
        }
        public void SetVisible(bool value){
            renderer.enabled = value;
        }
        #endregion
        #region Members Data
        public Point point;
        #endregion
        #region Constructors
        public PointDisplaySlot(Point point, Transform parent, Material material, string name = null){
            name = name == null ? "Point Display Slot" : name;
            this.gameObject = new GameObject(name);
            this.gameObject.transform.parent = parent;
            this.gameObject.transform.position = point.point;
            this.filter = this.gameObject.AddComponent<MeshFilter>();
            // Every point gets a freshly built sphere mesh of size 1.5, so each slot owns its
            // mesh.
            this.filter.sharedMesh = MeshUtility.SphereMesh(1.5f);
            this.renderer = this.gameObject.AddComponent<MeshRenderer>();
            this.renderer.material = material;
            this.point = point;
        }
        #endregion
        #region Mutators
        /// <summary>
        /// Move the pose to a different position.
        /// </summary>
        public void Move(Vector3 pos){
            gameObject.transform.position = pos;
        }
        /// <summary>
        /// Retrieve the mesh of this representation.
        /// </summary>
        /// <returns>Returns the mesh used.</returns>
        public Mesh GetMesh(){
            return this.filter.sharedMesh;
        }
        /// <summary>
        /// Retrieve the mesh filter of this representation.
        /// </summary>
        /// <returns>Returns the mesh filter used.</returns>
        public MeshFilter GetMeshFilter(){
            return this.filter;
        }
        #endregion
        #region Utility
        /// <summary>
        /// Clear the mesh of this representation.
        /// </summary>
        public void Clear(){
            this.filter.sharedMesh = null;
        }
        /// <summary>
        /// Destroy the gameobject used for this representation.
        /// </summary>
        public void Destroy(bool destroyMesh = true){
            // With destroyMesh false the sphere stays assigned; with true it is only detached from
            // the filter before the object goes.
            if (destroyMesh){
                Clear();
            }
            GameObject.Destroy(this.gameObject);
        }
        #endregion
    }
}
