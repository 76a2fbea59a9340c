/*
 * Draws a contour mesh whose material is clipped by a slice plane. Each LateUpdate copies the
 * plane's world position and up vector into the material. Awake disables the component, and
 * SetTarget turns it on by assigning the mesh and the plane. SetColor takes the material's two
 * colors from the ends of a gradient.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class AdvancedContour : MonoBehaviour
    {
        private MeshFilter _filter;
        private MeshRenderer _renderer;
        private Transform _slicePlane;

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                // The renderer is shown only while the component is enabled and the slice plane's
                // own object is active; otherwise it stays hidden, even when enabling.
                if (enabled && _slicePlane.gameObject.activeSelf)
                    _renderer.enabled = true;
                else
                    _renderer.enabled = false;
            }
        }

        private void Awake()
        {
            _filter = this.GetComponent<MeshFilter>();
            _renderer = GetComponent<MeshRenderer>();
            enabled = false;
        }

        public void SetTarget(Mesh mesh, Transform slicePlane)
        {
            _filter.sharedMesh = mesh;
            _slicePlane = slicePlane;

            this.enabled = true;
        }
        public void SetColor(Gradient color)
        {
            // Gradient position 1 becomes the main color and position 0 becomes the shade color.
            _renderer.material.SetColor("_Color", color.Evaluate(1.0f));
            _renderer.material.SetColor("_ShadeColor", color.Evaluate(0.0f));
        }
        public void Clear()
        {
            if (_filter.sharedMesh == null) return;

            _filter.sharedMesh.Clear();
        }
        private void LateUpdate()
        {
            if (_slicePlane == null) return;
            _renderer.material.SetVector("_ClipPlanePoint", _slicePlane.position);
            _renderer.material.SetVector("_ClipPlaneNormal", _slicePlane.up);
        }
    }
}
