using UnityEngine;
using Oblevan;

namespace Oblevan {
    /// <summary>
    /// Owns a GameObject with a filter and renderer under the given parent; the mesh is shared, not
    /// copied.
    /// </summary>
    public class MeshDisplaySlot{
        #region Members Display
        private readonly GameObject gameObject;
        private readonly MeshFilter filter;
        private readonly MeshRenderer renderer;
        public Material material{
            // Reading renderer.material gives this renderer its own material instance, so edits
            // through it do not reach other objects using the same material.
            get{return renderer.material;}
        }
        public bool isVisible{
            get{ return renderer.enabled;}
        }
        public void SetVisible(bool value){
            renderer.enabled = value;
        }
        #endregion
        #region Constructors
        public MeshDisplaySlot(Transform parent, Material material, string name = null, Mesh mesh = null){
            // A null name falls back to a default label so the created object is always named.
            name = name == null ? "Mesh Display Slot" : name;
            this.gameObject = new GameObject(name);
            this.gameObject.transform.parent = parent;
            this.filter = this.gameObject.AddComponent<MeshFilter>();
            // A null mesh is allowed; the object then renders nothing until SetMesh is called.
            this.filter.sharedMesh = mesh;
            this.renderer = this.gameObject.AddComponent<MeshRenderer>();
            this.renderer.material = material;
        }
        #endregion
        #region Mutators
        /// <summary>
        /// Add a component to this representation.
        /// </summary>
        /// <typeparam name="T">The standard <c>le parameter</c></typeparam>
        /// <returns>Returns the created component.</returns>
        public T AddComponent<T>() where T : Component {
            return this.gameObject.AddComponent<T>();
        }
        /// <summary>
        /// Get a component of an object in this representation.
        /// </summary>
        /// <typeparam name="T">The standard <c>le parameter</c></typeparam>
        /// <returns>Returns the created component, if it was found.</returns>
        public T GetComponent<T>() where T : Component {
            return this.gameObject.GetComponent<T>();
        }
        /// <summary>
        /// Set the mesh for this representation.
        /// </summary>
        /// <param name="mesh">Mesh that will be used.</param>
        public void SetMesh(Mesh mesh){
            // Assigns the shared mesh, so later edits to that mesh show on every object using it.
            this.filter.sharedMesh = mesh;
        }
        /// <summary>
        /// Set the layer for this representation.
        /// </summary>
        /// <param name="layer">Layer that will be used.</param>
        public void SetLayer(int layer){
            this.gameObject.layer = layer;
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
        /// <summary>
        /// Retrieve the gameobject of this representation.
        /// </summary>
        /// <returns>Returns the gameobject used.</returns>
        public GameObject GetGameObject(){
            return this.gameObject;
        }
        /// <summary>
        /// Clear the mesh of this representation.
        /// </summary>
        public void Clear(){
            this.filter.sharedMesh = null;
        }
        #endregion
    }
}
