/*
 * Runs an orbit camera rig made of nested transforms: the base, an orbit pivot turned about y, a
 * tumble child turned about x, and the camera set back along the tumble's local -z. Each frame,
 * Update reads the controls' action and drag delta, or a two-finger pinch, into the pending parts
 * of the orbit, tumble, pan and zoom values. It calls Apply on those values once their action is
 * no longer active, then writes zoom to the camera and rotation and pan to the rig. Initialize
 * must run before InitializeBounds or any OrientCamera call, and controls must be set before
 * Initialize.
 */
using UnityEngine;

namespace Oblevan
{
    public class CameraController : MonoBehaviour
    {
        /// <summary>
        /// Yaw in degrees. ApplyTransforms writes its total to orbitTransform each frame, and the
        /// applied part is wrapped with % 360.
        /// </summary>
        public readonly TwoStageFloat orbit = new TwoStageFloat();
        public readonly TwoStageFloat tumble = new TwoStageFloat();
        /// <summary>
        /// Holds the vertical field of view for a perspective camera or the orthographic size for
        /// an orthographic one, and is kept within 1..maxZoom wherever it reaches the camera.
        /// </summary>
        public readonly TwoStageFloat zoom = new TwoStageFloat();

        private TwoStageVector3 panPosition = new TwoStageVector3();

        [SerializeField]
        private Camera camera;

        /// <summary>
        /// The parent chain is baseTransform, then orbitTransform, then tumbleTransform, then the
        /// camera. Yaw is therefore applied before pitch, and the camera, having no local rotation,
        /// faces the orbit pivot.
        /// </summary>
        private Transform orbitTransform;
        private Transform tumbleTransform;
        private Transform camTransform;

        // note: camera normally defaults to facing along +z axis, by default 90 horizontal and 10 tilt
        // camera also starts at origin, so push out -z axis according to distance
        [SerializeField]
        private float defaultOrbit = 90f;

        [SerializeField]
        private float defaultTumble = 10f;

        // adjustable for scene/project
        [SerializeField]
        public float maxZoom;

        [SerializeField]
        private float pinchZoomSpeed;

        [HideInInspector]
        public float baseZoom;

        // calculated from target object bounds
        private float cameraDistance;

        private Vector3 basePosition;

        [SerializeField]
        private float maxTumble;

        private float maxPan;

        // target focus graphic
        [SerializeField]
        private Cursor3D targetCursorPrefab;

        private Cursor3D targetCursor;

        private Transform transform;

        private bool isOrthographic;

        public ICameraControls controls { get; set; }
        public Camera _camera { get { return camera; } }
        public Transform baseTransform { get; set; }

        /// <summary>
        /// Builds the rig under the given transform and reparents the camera with a zeroed local
        /// pose; ResetTransform sets its distance later. controls is dereferenced here to subscribe
        /// ResetTransform to ResetCamera, so it must already be assigned.
        /// </summary>
        public void Initialize(Transform aligned)
        {
            isOrthographic = camera.orthographic;
            baseTransform = aligned;
            baseZoom = isOrthographic ? camera.orthographicSize : camera.fieldOfView;

            orbitTransform = new GameObject("Camera Rig Orbit").transform;
            orbitTransform.parent = baseTransform;

            tumbleTransform = new GameObject("Camera Rig Tumble").transform;
            tumbleTransform.parent = orbitTransform;

            camTransform = camera.transform;
            camTransform.parent = tumbleTransform;
            camTransform.localPosition = Vector3.zero;
            camTransform.localRotation = Quaternion.Euler(0, 0, 0);
            camTransform.localScale = Vector3.one;

            // create target point graphic
            if (targetCursorPrefab != null)
            {
                targetCursor = Instantiate(targetCursorPrefab, orbitTransform);
                targetCursor.color = Color.white;
            }

            controls.ResetCamera += ResetTransform;
        }

        public void OnEnable()
        {
            camera.enabled = true;
        }

        public void OnDisable()
        {
            camera.enabled = false;
        }

        private void Update()
        {
            if (targetCursor != null)
                targetCursor.enabled = controls.action != CameraControlAction.None; // visible only while a control action is active

            // smart zoom has priority over other camera touch controls
            // checking for input touchCount first so pinch gestures don't mess with mouse-based zooming
            bool pinchGestureZoom = Input.touchCount == 2;
            // A two-finger pinch bypasses the orbit, pan and zoom actions for this frame, and it
            // writes the zoom through ApplyZoom for either camera type.
            if (pinchGestureZoom)
            {
                // smart zoom for distance between two fingers
                Touch touchZero = Input.GetTouch(0);
                Touch touchOne = Input.GetTouch(1);
                // Subtracting deltaPosition gives each finger's position one frame earlier, so the
                // pinch is measured as the change in finger spacing over a single frame.
                Vector2 touchZeroPrevious = touchZero.position - touchZero.deltaPosition;
                Vector2 touchOnePrevious = touchOne.position - touchOne.deltaPosition;

                float previousDistance = (touchZeroPrevious - touchOnePrevious).magnitude;
                float currentDistance = (touchZero.position - touchOne.position).magnitude;

                float differenceInDistance = previousDistance - currentDistance;

                // Fingers moving apart make differenceInDistance negative, so the zoom value
                // shrinks and the view zooms in; with pinchZoomSpeed 10 a 20 pixel spread changes
                // zoom by -2.
                zoom.unApplied += differenceInDistance * pinchZoomSpeed *.01f;
                // The pinch is applied and clamped in the same frame it arrives. The drag-based
                // actions only call Apply in a frame after their action has stopped.
                zoom.Apply();
                zoom.ClampApplied(1f, maxZoom);
                ApplyZoom();
            }
            else // normal camera touch controls
            {
                if (controls.action == CameraControlAction.OrbitTumble)
                {
                    orbit.unApplied = controls.moveDelta.x;
                    tumble.unApplied = -controls.moveDelta.y;

                    // halve it if the user is spinning the camera with touch
                    if (Input.touchCount > 0)
                    {
                        // With touch input, the same delta turns the camera half as far as it
                        // would with the mouse.
                        orbit.unApplied *= .5f;
                        tumble.unApplied *= .5f;
                    }
                }
                else
                {
                    orbit.Apply();
                    // Keeps the stored yaw within (-360, 360): 370 becomes 10 and -370 becomes
                    // -10.
                    orbit.applied %= 360f;

                    tumble.Apply();
                    // A maxTumble of zero or below leaves pitch unlimited, both here and in
                    // ApplyTransforms.
                    if (maxTumble > 0)
                    {
                        tumble.ClampApplied(-maxTumble, maxTumble);
                    }
                }

                if (controls.action == CameraControlAction.Pan)
                {
                    // Pan uses the tumble frame's up and right axes, which match the camera's
                    // because the camera has no local rotation. A drag therefore follows the
                    // screen directions of the current view.
                    panPosition.unApplied = (tumbleTransform.up * controls.moveDelta.y) + (tumbleTransform.right * controls.moveDelta.x);
                }
                else
                {
                    panPosition.Apply();
                    panPosition.ClampApplied(maxPan);
                }

                if (controls.action == CameraControlAction.Zoom)
                {
                    // Drag zoom is flipped and scaled to a fifth, so a moveDelta.y of 10 gives -2.
                    zoom.unApplied = -controls.moveDelta.y * .2f;
                }
                else if (controls.action == CameraControlAction.ScrollZoom)
                {
                    zoom.unApplied = -controls.moveDelta.y;
                    zoom.Apply();
                    zoom.ClampApplied(1f, maxZoom);
                }
                else
                {
                    zoom.Apply();
                    zoom.ClampApplied(1f, maxZoom);
                }
                ApplyZoom();
            }

            ApplyTransforms();
        }

        /// <summary>
        /// Clamps the zoom total to 1..maxZoom before writing it to the property chosen by the
        /// projection captured in Initialize. For example, a total of 0.4 reaches the camera as 1.
        /// </summary>
        private void ApplyZoom()
        {
            if (isOrthographic)
            {
                camera.orthographicSize = zoom.GetClampedTotal(1f, maxZoom);
            }
            else
            {
                camera.fieldOfView = zoom.GetClampedTotal(1f, maxZoom);
            }
        }

        public void OrientCamera(Vector3 position)
        {
            panPosition.Reset(position);

            ApplyTransforms();
        }

        public void OrientCamera(Vector3 position, Vector2 rotation)
        {
            var orbit = rotation.x;
            var tumble = rotation.y;

            // Angles of 180 and above are shifted down by 360, so inputs in [0, 360) end up in
            // [-180, 180). For example, 270 becomes -90 and 90 stays 90.
            orbit -= orbit >= 180 ? 360 : 0;
            tumble -= tumble >= 180 ? 360 : 0;

            this.orbit.ForceSetTotal(tumble);
            this.tumble.ForceSetTotal(orbit);

            panPosition.Reset(position);

            ApplyTransforms();
        }

        public void OrientCamera(Vector3 position, Vector2 rotation, float zoom)
        {
            var orbit = rotation.x;
            var tumble = rotation.y;

            orbit -= orbit >= 180 ? 360 : 0;
            tumble -= tumble >= 180 ? 360 : 0;

            this.orbit.ForceSetTotal(tumble);
            this.tumble.ForceSetTotal(orbit);

            panPosition.Reset(position);

            ApplyTransforms();

            // The zoom is set after the rig update, so it reaches the camera through ApplyZoom on
            // the next Update.
            this.zoom.ForceSetTotal(zoom);
        }

        private void ApplyTransforms()
        {
            tumbleTransform.localRotation = maxTumble > 0 ? Quaternion.Euler(tumble.GetClampedTotal(-maxTumble, maxTumble), 0, 0) : Quaternion.Euler(tumble.total, 0, 0);
            orbitTransform.localRotation = Quaternion.Euler(0, orbit.total, 0);
            orbitTransform.position = baseTransform.position + panPosition.GetClampedTotal(maxPan);
        }

        public CameraTransform GetCameraTransform()
        {
            // up is Vector3.down when the tumble's up vector points toward -z or lies at right
            // angles to it, and Vector3.up otherwise.
            return new CameraTransform()
            {
                position = orbitTransform.position,
                rotation = new Vector3(tumbleTransform.localEulerAngles.x, orbitTransform.localEulerAngles.y, 0),
                zoom = isOrthographic ? camera.orthographicSize : camera.fieldOfView,
                up = Vector3.Dot(tumbleTransform.up, Vector3.back) >= 0 ? Vector3.down : Vector3.up
            };
        }

        /// <summary>
        /// Derives the reset distance and pan limit from the target's bounds, then resets the rig.
        /// For example, extents (3, 4, 0) with multiplier 1.5 give a distance of 5 * 1.5 = 7.5 and
        /// a maxPan of max(3, 4) * 5 = 20.
        /// </summary>
        public void InitializeBounds(Bounds targetBounds, float maxDistanceMultiplier = 1.5f)
        {
            basePosition = targetBounds.center;
            cameraDistance = targetBounds.extents.magnitude * maxDistanceMultiplier;
            maxPan = Mathf.Max(targetBounds.extents.x, targetBounds.extents.y) * 5f;
            ResetTransform();
        }

        public void AlternativeBasePosition(Vector3 pos)
        {
            basePosition = pos;
            ResetTransform();
        }

        /// <summary>
        /// Also runs through controls.ResetCamera. It needs the rig from Initialize, and it
        /// restores baseZoom, the default angles and a zero pan.
        /// </summary>
        private void ResetTransform()
        {
            baseTransform.position = basePosition;
            zoom.ForceSetTotal(baseZoom);
            panPosition.Reset();
            orbitTransform.localPosition = Vector3.zero;
            orbit.ForceSetTotal(defaultOrbit);
            tumble.ForceSetTotal(defaultTumble);
            orbitTransform.localRotation = Quaternion.Euler(0, orbit.total, 0);
            tumbleTransform.localRotation = Quaternion.Euler(tumble.total, 0, 0);
            // cameraDistance stays zero until InitializeBounds runs, so before that the camera
            // sits exactly on the pivot.
            camTransform.localPosition = Vector3.back * cameraDistance;
        }

        public Ray GetCameraScreenPointRay()
        {
            return camera.ScreenPointToRay(Input.mousePosition);
        }

        public void SetRenderingRectangle(RectTransform target)
        {
            Vector3[] corners = new Vector3[4];  // Assume 2D cameras don't have rotation
            target.GetWorldCorners(corners);
            // A null camera maps world points as for a Screen Space Overlay canvas.
            // GetWorldCorners fills the corners in the order bottom-left, top-left, top-right,
            // bottom-right. For example, corners at (100, 50) and (500, 350) give a 400 by 300
            // rect at (100, 50).
            Vector3 min = RectTransformUtility.WorldToScreenPoint(null, corners[0]);  // Bottom left
            Vector3 max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);  // Top right

            var pixelRect = new Rect(min, max - min);
            camera.pixelRect = pixelRect;
        }
    }
}
