/*
 * Shows a text label at a point in the scene that keeps facing a given camera and scales with its
 * field of view. Create must run first: it finds the child text and the Canvas, places the canvas,
 * stores the camera, sets the text and enables the component so that Update runs.
 */
using TMPro;
using UnityEngine;

namespace Oblevan.UI
{
    public class SegmentationLabel : MonoBehaviour
    {
        private Camera camera;
        private TextMeshPro label;
        private Canvas canvas;

        public void Awake()
        {
            // canvas is assigned only in Create, so it is null here and the component stays off
            // until Create enables it.
            if (canvas == null)
                enabled = false;
        }

        public void SetVisible(bool value)
        {
            canvas.gameObject.SetActive(value);
        }

        public void Update()
        {
            canvas.transform.LookAt(transform.position + camera.transform.rotation * Vector3.forward,
                                camera.transform.rotation * Vector3.up);

            // Scale is the field of view over 40, e.g. 60 degrees gives 1.5 and 40 gives 1.
            canvas.transform.localScale = Vector3.one * (camera.fieldOfView / 40f);
        }

        /// <summary>
        /// Creates the visual representation for a segmentation label
        /// </summary>
        /// <param name="position">Position of the label and imageOrigin</param>
        /// <param name="camera">The camera for the intersection</param>
        public void Create(Vector3 position, Camera camera, string labelText)
        {
            label = GetComponentInChildren<TextMeshPro>();
            canvas = GetComponent<Canvas>();

            gameObject.transform.localScale = new Vector3(1, 1, 1);
            canvas.transform.position = position;

            this.camera = camera;

            label.text = labelText;

            enabled = true;
        }

        public void Destroy()
        {
            Destroy(canvas.gameObject);
        }
    }
}
