/*
 * A marker whose MeshRenderer shows or hides along with the component's enabled state, with color
 * setters that act on its own material.
 */
using UnityEngine;

namespace Oblevan
{
    [RequireComponent(typeof(MeshRenderer), typeof(MeshFilter))]
    public class Cursor3D : MonoBehaviour
    {
        private Material material;
        private MeshRenderer renderer;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Color color
        {
            get { return material.color; }
            set
            {
                material.color = value;
            }
        }

        public void SetColor(Gradient color)
        {
            // The gradient's end value becomes the shader's _Color and its start value becomes
            // _ShadeColor.
            material.SetColor("_Color", color.Evaluate(1f));
            material.SetColor("_ShadeColor", color.Evaluate(0f));
        }

        private void Awake()
        {
            renderer = GetComponent<MeshRenderer>();
            // renderer.material gives this renderer its own material instance, so color changes
            // affect only this cursor. color and SetColor both depend on Awake having run first.
            material = renderer.material;
        }

        private void OnEnable()
        {
            renderer.enabled = true;
        }

        private void OnDisable()
        {
            renderer.enabled = false;
        }
    }
}
