using UnityEngine;
using TMPro;

namespace Oblevan
{
    /// <summary>
    /// Provides an interface for controlling a DICOM slice plane.
    /// 
    /// The slice plane is a 3d-surface intersecting a volume rendering.
    /// </summary>
    public class SlicePlaneController : MonoBehaviour
    {
        #region Members

        /// <summary>
        /// Read every frame in Update, so it must be set through SetSlicePlaneControls before the
        /// component updates.
        /// </summary>
        public ISlicePlaneControls controls;

        [SerializeField] private Transform _planeTransform;
        [SerializeField] private SlicePlaneSideNotation sideNotations;
        [SerializeField] private GameObject slicePlaneControls;
        [SerializeField] private GameObject dicomViewerControls;
        [SerializeField] private Texture2D unavailableImage;

        private Vector3 planeCenterPosition;
        private Vector3 imageSize;
        private TwoStageFloat sagittalPosition = new TwoStageFloat();
        private TwoStageFloat axialPosition = new TwoStageFloat();
        private TwoStageFloat coronalPosition = new TwoStageFloat();
        private TwoStageFloat xRotation = new TwoStageFloat();
        private TwoStageFloat zRotation = new TwoStageFloat();

        private bool _isVisible = true;

        public IDicomWindowControls dicomControls { get; set; }

        const int resolution = 512;
        private MedicalImageDrawer drawer = null;
        private RenderTexture computeTarget = null;

        private new Transform transform;

        #endregion


        #region Properties

        public Transform planeTransform => _planeTransform;
        public Collider planeCollider { get; private set; }
        public bool flipped { get; private set; } = false;
        public Transform baseTransform { get; set; }

        /// <summary>
        /// When a plane becomes invisible, it stops moving and reseting, but it is still 
        /// possible to see the slice orientation.
        /// </summary>
        public bool isVisible
        {
            get => _isVisible;
            set
            {
                if (value != _isVisible)
                {
                    planeTransform.gameObject.SetActive(value);
                    sideNotations.gameObject.SetActive(value);
                    slicePlaneControls.SetActive(value);
                    dicomViewerControls.SetActive(value);
                    _isVisible = value;
                }
            }
        }

        #endregion

         #region Unity event functions

        // Awake is called when the script is being loaded.
        void Awake()
        {
            // The collider is taken from the plane transform, not from this object.
            planeCollider = planeTransform.GetComponent<Collider>();
        }

        // Update is called once per frame.
        private void Update()
        {
            // Pose is updated every frame; the texture is redrawn only when the window changed or
            // a control action is in progress.
            OrientAndMovePlane();

            // If default voxel array updates or ApexPlaneAction is not None, then the entire plane is redrawn.
            if (dicomControls.changed || controls.action != SlicePlaneControlAction.None)
                DrawApexPlane();
        }

        /// <summary>
        /// Drawing waits for LateUpdate so all redraw requests of one frame give a single GPU draw.
        /// </summary>
        private void LateUpdate()
        {
            if (doDraw)
            {
                drawer.Draw(_planeTransform.localToWorldMatrix, dicomControls, computeTarget, resolution);
            }
            // Cleared even when no draw ran, so a change made in that frame is dropped.
            dicomControls.changed = false;
            doDraw = false;
        }

        #endregion


        #region Building


        /// <summary>
        /// Subscribes without unsubscribing; calling this twice doubles every handler.
        /// </summary>
        public void SetSlicePlaneControls(ISlicePlaneControls _controls)
        {
            controls = _controls;
            controls.OnOrientSlicePlane += DrawApexPlane;

            controls.OnResetSlicePlane += () =>
            {
                ResetTransform();
                DrawApexPlane();
            };

            controls.OnResetSlicePlaneRotation += () =>
            {
                ResetRotation();
                DrawApexPlane();
            };
        }

        /// <summary>
        /// Assigns the contours script to compute the surface normal when the MeshCollider is hit.
        /// </summary>
        public void SetOutline(Mesh mesh, AdvancedContour contour)
        {
            contour.SetTarget(mesh, planeTransform);
        }

        #endregion


        #region Public functions

        /// <summary>
        /// Inside an if -statement to prevent redrawing while doing GPU-related work.
        /// </summary>
        private bool doDraw = false;

        /// <summary>
        /// Rescales at once but defers the texture draw to LateUpdate.
        /// </summary>
        private void DrawApexPlane()
        {
            ReScale();
            doDraw = true;
        }

        /// <summary>
        /// Sets the target volume for the image to be drawn as well as setting up position.
        /// </summary>
        public void Initialize(MedicalImage<short> image, Transform aligned)
        {
            // The plane is centered on the volume, and imageSize holds half extents.
            baseTransform = aligned;
            planeCenterPosition = image.GetBounds().center;
            imageSize = image.GetBounds().extents;
            sideNotations.Initialize(planeTransform);
            // Random write is needed because the drawer writes this texture from a compute shader.
            this.computeTarget = new RenderTexture(resolution, resolution, 0) { filterMode = FilterMode.Bilinear, enableRandomWrite = true };
            computeTarget.Create();
        }

        public void OnSlicePlaneDrawerBuilt(MedicalImageDrawer drawer)
        {
            this.drawer = drawer;
            this.drawer.OnDispose += OnDrawerDisposed;

            // Enabling here starts Update and LateUpdate, which need the drawer and controls.
            enabled = true;

            OrientAndMovePlane();
            ReScale();

            if (drawer.isGpuCompatible)
            {
                _planeTransform.GetComponent<MeshRenderer>().material.mainTexture = computeTarget;
                DrawApexPlane();
            }
            else
            {
                // Without GPU support the placeholder image is shown and no draw is requested.
                _planeTransform.GetComponent<MeshRenderer>().material.mainTexture = unavailableImage;
            }
        }

        private void OnDrawerDisposed()
        {
            this.computeTarget.Release();
        }

        #endregion


        #region Private Functions

        /// <summary>
        /// Scales the plane relative to the loaded image as well as
        ///  scaling the planes side notations accordingly.
        /// </summary>
        private void ReScale()
        {
            float scale = 1f;

            if (controls.orientation.IsSagittal())
                scale = Mathf.Max(imageSize.y, imageSize.z);
            else if (controls.orientation.IsAxial())
                scale = Mathf.Max(imageSize.x, imageSize.y);
            else if (controls.orientation.IsCoronal())
                scale = Mathf.Max(imageSize.x, imageSize.z);

            // Half extents times 2.2 make the plane 1.1 times the larger full extent of the volume
            // in that plane.
            scale *= 2.2f; // Make sure that the plane covers the entire MPR-window even with offset and zoom

            _planeTransform.localScale = Vector3.one * scale;

            sideNotations?.SetSize(scale);
        }


        /// <summary>
        /// Sagittal, axial and coronal-planes can be rotated and moved according to the
        /// current action of the slice plane controls.
        /// </summary>
        private void OrientAndMovePlane()
        {
            // Figure out which ApexPlane is being modified and select the corresponding TwoStageFloat
            TwoStageFloat planePosition = null;
            // Each orientation keeps its own offset, so switching planes restores the earlier
            // position.
            if (controls.orientation.IsSagittal()) planePosition = sagittalPosition;
            else if (controls.orientation.IsAxial()) planePosition = axialPosition;
            else if (controls.orientation.IsCoronal()) planePosition = coronalPosition;
            else return; // Should never happen - just here because of script analyzers

            // Odd enum values count as flipped, as in Sagittal_Right if the orientations pair up.
            flipped = ((int)controls.orientation % 2) == 1;

            if (controls.action == SlicePlaneControlAction.Move)
            {
                // While Move is active the delta stays pending in unApplied; it is committed when
                // the action ends.
                if (isVisible)
                    planePosition.unApplied = controls.moveDelta;
            }
            else
                planePosition.Apply();

            if (controls.action == SlicePlaneControlAction.Orient)
                ResetRotation();

            if (controls.action == SlicePlaneControlAction.Rotate)
            {
                xRotation.unApplied = controls.rotateDelta.x;
                zRotation.unApplied = controls.rotateDelta.y;
            }
            else if (controls.action == SlicePlaneControlAction.RotateFwdBwd)
                zRotation.unApplied = controls.rotateDelta.y;
            else if (controls.action == SlicePlaneControlAction.RotateSideways)
                xRotation.unApplied = controls.rotateDelta.y;
            else
            {
                xRotation.Apply();
                zRotation.Apply();
            }

            // The normal is taken into world space through the base transform.
            Vector3 normalVector = baseTransform.localToWorldMatrix.MultiplyVector(controls.orientation.GetNormalVector());

            _planeTransform.position = normalVector * planePosition.total + planeCenterPosition;
            // Setting up replaces the rotation, so the extra rotations below must be multiplied
            // after it.
            _planeTransform.up = normalVector;
            _planeTransform.rotation = _planeTransform.rotation *
                Quaternion.AngleAxis((float)zRotation, baseTransform.up) * Quaternion.AngleAxis((float)xRotation, baseTransform.forward);

            sideNotations.enabled = !controls.orientation.IsSagittal() && this.enabled;
            float rotationDegreesAroundYAxis = controls.orientation.IsCoronal() ? 90 : 0;

            sideNotations.transform.rotation = Quaternion.Euler(0, rotationDegreesAroundYAxis, 0);
        }


        /// <summary>
        /// Resets slice plane's position and rotation.
        /// </summary>
        private void ResetTransform()
        {
            sagittalPosition.Reset();
            axialPosition.Reset();
            coronalPosition.Reset();

            ResetRotation();
        }

        private void ResetRotation()
        {
            xRotation.Reset();
            zRotation.Reset();
        }

        #endregion
    }
}
