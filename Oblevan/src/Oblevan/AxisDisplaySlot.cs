/*
 * Creates its own GameObject with a MeshFilter and MeshRenderer under a given parent to display
 * one Axis. Its derived properties read the stored axis each time they are accessed. The slot
 * treats any mesh it is given as its own: setting a new mesh, clearing, or destroying (by default)
 * destroys the current mesh.
 */
using System;
using UnityEngine;

namespace Oblevan
{
    public class AxisDisplaySlot
    {
        // Cached References
        protected readonly GameObject gameObject;
        protected readonly MeshFilter filter;
        protected readonly MeshRenderer renderer;

        // Properties
        public Axis axis;
        public string name => axis.name;
        /// <summary>
        /// Converts the axis direction from this slot's local space into world space using the
        /// slot's own transform.
        /// </summary>
        public Vector3 direction => gameObject.transform.TransformDirection(axis.direction);
        /// <summary>
        /// Midpoint of start and end; for example, start (0,0,0) and end (0,0,10) give (0,0,5).
        /// </summary>
        public Vector3 localCenter => (axis.end + axis.start) * 0.5f;
        public Vector3 localDirection => axis.direction;
        public float length => axis.length;
        public bool isVisible => renderer.enabled;

        public void SetVisible(bool value)
        {
            renderer.enabled = value;
        }

        public Material material
        {
            set
            {
                // The color is saved before the swap and written back after it, so the new
                // material takes the previous color instead of its own.
                var originalColor = color;
                renderer.material = value;
                color = originalColor;
            }
            get => renderer.material;
        }

        public Color color
        {
            get => renderer.material.color;
            set => renderer.material.color = value;
        }

        public AxisDisplaySlot(Axis axis, Transform parent, Material material, string name = null, Mesh mesh = null, bool useLocalSpace = false)
        {
            this.axis = axis;
            // A null name falls back to a fixed default label for the created GameObject.
            name = name == null ? "Axis Display Slot" : name;
            gameObject = new GameObject(name);
            gameObject.transform.parent = parent;
            filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.material = material;
        }

        public void SetMesh(Mesh mesh)
        {
            // Destroys the previous mesh first, so replacing a mesh does not leave the old one
            // alive.
            Clear();
            filter.sharedMesh = mesh;
        }

        public void Clear()
        {
            // Only destroys the mesh; the filter keeps referring to the destroyed mesh until
            // SetMesh assigns another.
            if (filter.sharedMesh != null)
                UnityEngine.Object.Destroy(filter.sharedMesh);
        }

        public void Destroy(bool destroyMesh = true)
        {
            if (destroyMesh)
                Clear();
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
