using UnityEngine;
using TMPro;

namespace Oblevan
{
    ///  <summary>
    ///  Side notations tell which side of the body will you be looking at when a DICOM 
    ///  image is shown. This particular panel positions the texts depending on the
    ///  position of slice plane.
    ///  </summary>
    public class SlicePlaneSideNotation : MonoBehaviour
    {
        /// <summary>
        /// Transform the panel follows each frame; it must be set by Initialize before LateUpdate.
        /// </summary>
        Transform target;
        /// <summary>
        /// Hides Component.transform with the RectTransform.
        /// </summary>
        RectTransform transform;
        Canvas canvas;

        void Awake()
        {
            transform = GetComponent<RectTransform>();
            canvas = GetComponent<Canvas>();
        }

        void Start()
        {
            var textComponents = GetComponentsInChildren<TextMeshProUGUI>();

            foreach (var textComponent in textComponents)
            {
                textComponent.enableCulling = true;
            }
        }

        public void Initialize(Transform target)
        {
            this.target = target;
        }

        /// <summary>
        /// Only position follows the target; rotation is set by the slice plane controller.
        /// </summary>
        private void LateUpdate()
        {
            transform.position = target.position;
        }

        public void SetSize(float size)
        {
            // No size change while disabled, so a resize made then is lost.
            if (enabled == false) return;

            transform.sizeDelta = new Vector2(transform.sizeDelta.x, size);
        }

        /// <summary>
        /// The canvas follows the component's enabled state.
        /// </summary>
        private void OnEnable()
        {
            this.canvas.enabled = enabled;
        }

        public void OnDisable()
        {
            this.canvas.enabled = enabled;
        }
    }
}
