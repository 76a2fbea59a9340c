/*
 * Turns a pointer press on a UI rect into a ray through a helper camera. It reports the name of
 * the first collider hit on the "Helper" layer through SelectSegmentationBone. Initialize must
 * supply the camera before the first press.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Oblevan
{
    public class SegmentationMouseSelection : MonoBehaviour, IPointerDownHandler
    {
        /// <summary>Provides region name as callback</summary>
        public event Action<string> SelectSegmentationBone;

        // Data
        private Camera helperCamera;
        private RectTransform rt;

        private LayerMask mask;

        private void Awake()
        {
            mask = LayerMask.GetMask("Helper");
            rt = gameObject.GetComponent<RectTransform>();
        }

        public void Initialize(Camera helperCamera)
        {
            this.helperCamera = helperCamera;
        }

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
        {
            // Convert the mouse position from screen space to local space of the canvas
            Vector2 localPoint;
            // A null camera is the form used for a screen-space overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(gameObject.GetComponent<RectTransform>(), eventData.position, null, out localPoint);

            // Calculate the normalized coordinates of the mouse position
            float normalizedX = localPoint.x / rt.rect.width;
            // Dividing by the rect size gives viewport coordinates only when the rect's pivot is
            // at its bottom-left corner. With width 400 and local x 100, x becomes 0.25.
            float normalizedY = localPoint.y / rt.rect.height;

            // Raycast
            Ray ray = helperCamera.ViewportPointToRay(new Vector3(normalizedX, normalizedY));
            RaycastHit hitinfo;

            // Only colliders on the Helper layer count, and a miss raises no event.
            if (Physics.Raycast(ray, out hitinfo, Mathf.Infinity, mask))
            {
                SelectSegmentationBone?.Invoke(hitinfo.collider.name);
            }
        }
    }
}
