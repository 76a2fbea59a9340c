/*
 * Drives the main 3D view of a medical image: DICOM window and bone-threshold sliders, camera
 * presets, the clipped patient mesh, analyzed and corrected result meshes, manual length and angle
 * measuring, and bone-by-bone seed marking for mesh segmentation. Initialize must run first. It
 * creates the patient mesh slot, copies the material, wires every button and toggle to a public
 * event or a private handler, and builds the label parent. Start then builds the meshRegions
 * table, and Update relies on both. An outside controller listens to the flow events and pushes
 * data back through SetPatient, SetAnalyzedObjects, SetCorrectedObjects, OnSolverComplete,
 * OnSegmentationComplete and Clear. State shared across these calls includes the analyzedObjects
 * and correctedObjects maps, keyed by mesh name, the meshRegions array, selectedRegion and
 * manualMeasurementMode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMP = TMPro;
using Oblevan.UI;

namespace Oblevan
{
    /// <summary>
    /// Implements several view interfaces in one component, so the same instance is handed out as
    /// DICOM window controls to the slice plane controller and as segmentation controls to itself.
    /// </summary>
    public class Main3DView : MonoBehaviour, ITabView, I3DView, IDicomWindowControls, I3DViewFlowControls, I3DViewVisibilityControls
        , IMeshSegmentationControls
    {
        /// <summary>
        /// Template material. Initialize clones it into _patientMaterial, so the per-frame
        /// clip-plane settings never touch the shared asset.
        /// </summary>
        [SerializeField]
        private Material patientMaterial;
        [SerializeField]
        private SlicePlaneController slicePlaneController;

        /// <summary>
        /// Per-instance clone of patientMaterial. Its clip-plane and transparency properties are
        /// rewritten in every Update and it is also the non-metal material of analyzed and
        /// corrected meshes.
        /// </summary>
        Material _patientMaterial;

        // UI elements
        [Header("DICOM Window Controls")]
        [SerializeField]
        private Slider dicomWindowSlider;
        [SerializeField]
        private Slider dicomLevelSlider;

        /// <summary>
        /// Set to true by both slider listeners added in Initialize; read and reset by whoever
        /// holds this view as IDicomWindowControls.
        /// </summary>
        bool dicomWindowChanged = false;

        [Header("Camera")]
        [SerializeField]
        private Transform alignedTransform;
        [SerializeField]
        private RectTransform _viewTarget;
        /// <summary>
        /// Runtime rectangle that Update watches for changes; Initialize copies _viewTarget into
        /// it.
        /// </summary>
        public RectTransform viewTarget { get; set; }
        [Header("Camera Presets")]
        [SerializeField]
        private CameraTransform axial;
        [SerializeField]
        private CameraTransform coronal;
        [SerializeField]
        private CameraTransform sagittal;

        private CameraController cameraController;
        private Main3DViewControls main3DViewControls;
        private ISlicePlaneControls slicePlaneControls;

        private MeshDisplaySlot patientMeshSlot;

        /// <summary>
        /// Analyzed result objects keyed by mesh name. A name appearing twice in one
        /// SetAnalyzedObjects call makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, AnalyzedObject> analyzedObjects = new Dictionary<string, AnalyzedObject>();
        /// <summary>
        /// Corrected result objects, keyed by mesh name like analyzedObjects and rebuilt as a whole
        /// by SetCorrectedObjects.
        /// </summary>
        private Dictionary<string, AnalyzedObject> correctedObjects = new Dictionary<string, AnalyzedObject>();


        [Header("Flow Controls")]
        [SerializeField]
        private Button loadDicomButton;
        [SerializeField]
        private Button loadCaseButton;
        [SerializeField]
        private Button recreateMeshButton;
        [SerializeField]
        private Button doSegmentButton;
        [SerializeField]
        private Button runSolverButton;
        [SerializeField]
        private Button stopSolverButton;
        [SerializeField]
        private GameObject runSolverButtonDisabler;
        [SerializeField]
        private GameObject stopSolverButtonDisabler;

        [Header("Visibility Controls")]
        [SerializeField]
        private Toggle patientVisibilityToggle;
        [SerializeField]
        private Toggle slicePlaneVisibilityToggle;
        [SerializeField]
        private Toggle analysisVisibilityToggle;
        [SerializeField]
        private Toggle correctedVisibilityToggle;
        [SerializeField]
        private GameObject analysisVisibilityToggleDisabler;
        [SerializeField]
        private GameObject correctionVisibilityToggleDisabler;
        [SerializeField]
        private TreeView analyzedObjectsTreeView;
        [SerializeField]
        private TreeView correctedObjectsTreeView;
        [SerializeField]
        private LabeledToggle analyzedObjectsVisibilityToggle;
        [SerializeField]
        private LabeledToggle correctedObjectsVisibilityToggle;
        [SerializeField]
        private LabeledToggle analyzedMeshesVisibilityToggle;
        [SerializeField]
        private LabeledToggle correctedMeshesVisibilityToggle;
        [SerializeField]
        private LabeledToggle analyzedAxesVisibilityToggle;
        [SerializeField]
        private LabeledToggle contoursVisibilityToggle;
        [SerializeField]
        private LabeledToggle landmarksVisibilityToggle;
        [SerializeField]
        private LabeledToggle measurementPointsVisibilityToggle;
        [SerializeField]
        private GameObject analyzedSubobjectsTogglesDisabler;

        [Header("Menu Panels")]
        [SerializeField]
        private PanelBox dicomLoadingPanel;
        [SerializeField]
        private PanelBox adjustThresholdPanel;
        [SerializeField]
        private PanelBox markingPanel;
        [SerializeField]
        private PanelBox segmentationPanel;
        [SerializeField]
        private PanelBox analyzerPanel;
        [SerializeField]
        private PanelBox displayOptionsPanel;
        [SerializeField]
        private PanelBox analysisDisplayOptionsPanel;
        [SerializeField]
        private PanelBox correctionDisplayOptionsPanel;

        [Header("Bone Threshold Slider")]
        [SerializeField]
        private Slider boneThresholdSlider;
        [SerializeField]
        private GameObject currentThresholdIndicator;

        [Header("Analysis Options")]
        [SerializeField]
        private PanelBox analysisOptionsPanel;
        [SerializeField]
        private ColorMapsPanel analysisColorMapsPanel;

        [Header("Correction Options")]
        [SerializeField]
        private PanelBox correctionOptionsPanel;
        [SerializeField]
        private ColorMapsPanel correctionColorMapsPanel;

        private PanelManager panelManager;

        [Header("Text Objects")]
        [SerializeField]
        private GameObject overlay;

        [SerializeField]
        private TMP.TextMeshProUGUI topLeftTextObject;
        [SerializeField]
        private TMP.TextMeshProUGUI topRightTextObject;
        [SerializeField]
        private TMP.TextMeshProUGUI bottomLeftTextObject;
        [SerializeField]
        private TMP.TextMeshProUGUI bottomRightTextObject;

        private TextDisplaySlot topLeftTextSlot;
        private TextDisplaySlot topRightTextSlot;
        private TextDisplaySlot bottomLeftTextSlot;
        private TextDisplaySlot bottomRightTextSlot;


        [Header("Notifications")]
        [SerializeField]
        GameObject notificationArea;
        [SerializeField]
        Banner warningBanner;
        [SerializeField]
        AnalysisMessageViewer analysisMessageViewer;

        [Header("Misc.")]
        [SerializeField]
        private ColorSettings colorSettings;

        [SerializeField]
        private AdvancedContour contourPrefab;
        [SerializeField]
        private Material metalMaterial;
        [SerializeField]
        private Material pointMaterial;

        [SerializeField]
        private Toggle removeMetalToggle;

        [Header("Manual Measurement Tools")]
        [SerializeField] private PanelBox manualMeasurementsPanel;
        [SerializeField]
        private Button measureLengthButton;
        [SerializeField]
        private Button measureAngleButton;

        [SerializeField]
        GameObject canvasAngleMeasurementTool;

        [SerializeField] private ColorBlock buttonSelectedColors;
        /// <summary>
        /// Captured from measureAngleButton in Initialize before the first SetManualMeasurementMode
        /// call, so buttons can be returned to their unselected look.
        /// </summary>
        private ColorBlock buttonDefaultColors;

        /// <summary>
        /// None leaves camera and slice plane controls active; MeasureLength clicks on models;
        /// MeasureAngle clicks on the screen canvas and disables camera controls.
        /// </summary>
        private enum ManualMeasurementMode
        {
            None,
            MeasureLength,
            MeasureAngle
        }

        [SerializeField] TMP.TextMeshProUGUI typeOfValueTmPro;

        [Header("Manual measurement instances")]
        [SerializeField] private MeasurementTool measurementToolFor3DView;
        [SerializeField] private AngleMeasurementTool angleMeasurementToolFor3DView;

        [Header("Camera Controls")]
        [SerializeField] GameObject cameraControlsFor3DView;

        [Header("Slice plane controls buttons ")]
        [SerializeField] GameObject slicePlaneControlsButtons;


        [Header("Materials")]
        [SerializeField]
        private Material boneMaterial0;
        [SerializeField]
        private Material boneMaterial1;
        [SerializeField]
        private Material ghostMaterial;

        // Segmentation
        private IMeshSegmentationControls meshSegmentationControls;
        /// <summary>
        /// Segmentation component added to the patient mesh slot in Initialize. After
        /// OnSolverComplete the same instance is also returned as the analyzed segmentation.
        /// </summary>
        private MeshSegmentation patientMeshSegmentation;
        private MeshSegmentation analyzedSegmentation;

        private Transform analyzedObjectsParent;
        private Transform correctedObjectsParent;

        private ManualMeasurementMode manualMeasurementMode;

        #region Segmentation Controls
        [Header("Segmentation Controls")]
        [SerializeField]
        private Button startSegmentationButton;
        [SerializeField]
        private Button clearRegionButton;

        /// <summary>
        /// Region currently being marked; null means no marking target, and Update then ignores
        /// mouse clicks on the mesh.
        /// </summary>
        private MeshRegion selectedRegion;

        #region Segmentation Helper
        [Header("Segmentation Helper")]
        [SerializeField]
        private SegmentationHelper segmentationHelper;

        [SerializeField]
        private GameObject segmentationHelperImage;

        [SerializeField]
        private SegmentationMouseSelection segmentationMouseSelection;

        [SerializeField]
        private CustomDropdown segmentationDropdown;

        [SerializeField]
        private TMP.TextMeshProUGUI guideText;

        [SerializeField]
        private GameObject helperLateralityToggles;

        [SerializeField]
        private Toggle helperLateralityLeftToggle;
        [SerializeField]
        private Toggle helperLateralityRightToggle;
        #endregion

        #region Segmentation Label
        [Header("Segmentation Labels")]
        [SerializeField]
        private SegmentationLabel segmentationLabelPrefab;
        [SerializeField]
        private Camera main3DViewCamera;

        private Transform segmentationLabelParent;
        #endregion

        /// <summary>
        /// Built in Start. Slot 0 is always null, slots 1 to Length-2 are the helper bones with
        /// Index equal to their slot, and the last slot is the "Other" region with Index 100. Loops
        /// that run i from 1 to Length-2 therefore visit bones only.
        /// </summary>
        private MeshRegion[] meshRegions;

        /// <summary>
        /// Index given to the "Other" region. It is kept apart from bone indices so Other can be
        /// told apart from real bones when counting and advancing.
        /// </summary>
        private const int otherRegionIndex = 100;
        private const string otherRegionName = "Other";

        /// <summary>
        /// Segmentation color 0 from the color settings, used to paint helper bones that have no
        /// seed yet.
        /// </summary>
        private Color32 defaultColor;

        /// <summary>
        /// While true, every seed placed on a bone selects the next bone; it is switched off once
        /// all bones are seeded or a segmentation result arrives, and turned back on by
        /// ResetSegmentationHelper.
        /// </summary>
        private bool advanceSegmentationAutomatically = true;
        #endregion
        #region IDicomWindowControls Implementation

        /// <summary>
        /// Window and level are read straight from the sliders, so their ranges are whatever
        /// SetDicomControlsBounds last set.
        /// </summary>
        float IDicomWindowControls.level => dicomLevelSlider.value;
        float IDicomWindowControls.window => dicomWindowSlider.value;
        bool IDicomWindowControls.changed
        {
            get => dicomWindowChanged;
            set => dicomWindowChanged = value;
        }
        #endregion

        /// <summary>
        /// Runs every frame once enabled (SetPatient sets enabled). It pushes slice plane state
        /// into the patient shader, reacts to view-rectangle changes, turns mesh clicks into
        /// segmentation seeds and keeps model materials in step with length measuring.
        /// </summary>
        private void Update()
        {
            // The mesh is drawn transparent (1) only while the slice plane is hidden; the clip
            // plane point and normal come from the plane transform, and flipping sends -1 so the
            // shader clips the other side.
            _patientMaterial.SetInt("_UseTransparency", slicePlaneController.isVisible ? 0 : 1);
            _patientMaterial.SetVector("_ClipPlanePoint", slicePlaneController.planeTransform.position);
            _patientMaterial.SetVector("_ClipPlaneNormal", slicePlaneController.planeTransform.up);
            _patientMaterial.SetFloat("_ClippingSide", slicePlaneController.flipped ? -1 : 1);

            // Transform.hasChanged is set by Unity on any change but never cleared by it, so it is
            // reset here; otherwise the view rect, camera rect and panel layout would be redone
            // every frame.
            if (viewTarget.hasChanged)
            {
                viewTarget.hasChanged = false;

                main3DViewControls.SetViewRect(viewTarget);
                cameraController.SetRenderingRectangle(viewTarget);

                panelManager.AutoMinimizePanels();
            }

            // Seeds are only placed while a region is selected, on a left-button press that is not
            // over a UI element, so clicks on panels never mark the mesh.
            if (meshSegmentationControls.selectedRegion != null)
            {
                if (Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject())
                {
                    if (RaycastMesh())
                    {
                        OnMeshRegionSet();
                    }
                }
            }

            // While length measuring, models turn to the ghost material once a measurement exists
            // and back to boneMaterial1 before that. The mesh renderer is taken from the first
            // child of each object slot, so this assumes that slot layout.
            if (manualMeasurementMode == ManualMeasurementMode.MeasureLength)
            {
                if (measurementToolFor3DView.IsMeasured)
                {
                    foreach (Transform child in analyzedObjectsParent)
                    {
                        child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = ghostMaterial;
                    }
                    if (correctedObjectsParent != null)
                    {
                        foreach (Transform child in correctedObjectsParent)
                        {
                            child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = ghostMaterial;
                        }
                    }
                }
                else
                {
                    foreach (Transform child in analyzedObjectsParent)
                    {
                        child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = boneMaterial1;
                    }
                    if (correctedObjectsParent != null)
                    {

                        foreach (Transform child in correctedObjectsParent)
                        {
                            child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = boneMaterial1;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Centers the aligned transform on the bounds and lets the camera fit them with a 1.5
        /// margin factor passed to InitializeBounds.
        /// </summary>
        public void SetViewTarget(Bounds bounds)
        {
            alignedTransform.position = bounds.center;
            cameraController.InitializeBounds(bounds, 1.5f);
        }
        public void SetSlicePlaneDrawer(MedicalImageDrawer drawer)
        {
            slicePlaneController.OnSlicePlaneDrawerBuilt(drawer);
        }

        /// <summary>
        /// Sets the slider ranges from the image's HU span. Example: minHU -1024 and maxHU 3071
        /// give a level range of -1024 to 3071 and a window range of 2 to 4095. Window 1500 and
        /// level 300 are then applied. A Unity Slider clamps values to its range, and a changed
        /// value fires onValueChanged, which marks the window as changed.
        /// </summary>
        private void SetDicomControlsBounds(short minHU, short maxHU)
        {
            // Equal bounds are allowed; the window slider's maximum then becomes 0, below its
            // minimum of 2.
            if (minHU > maxHU)
            {
                throw new ArgumentOutOfRangeException("Minimum HU value must be less than or equal to maximum HU value");
            }

            dicomLevelSlider.minValue = minHU;
            dicomLevelSlider.maxValue = maxHU;

            dicomWindowSlider.minValue = 2;
            dicomWindowSlider.maxValue = maxHU - minHU;


            dicomWindowSlider.value = 1500f;
            dicomLevelSlider.value = 300f;

            boneThresholdSlider.minValue = minHU;
            boneThresholdSlider.maxValue = maxHU;

            // Moves the threshold marker to the slider handle's current x position, so it shows
            // where the threshold sits before the user drags it.
            currentThresholdIndicator.GetComponent<RectTransform>().localPosition = new Vector3(boneThresholdSlider.handleRect.localPosition.x, 0, 0);
        }

        #region I3DControls Implementation
        public void OnDicomBoundsCalculated(short minHU, short maxHU)
        {
            SetDicomControlsBounds(minHU, maxHU);
        }
        /// <summary>
        /// Handler for the slice plane's orient event. Both directions of each orientation share
        /// one camera preset, so Axial_Up and Axial_Down give the same view.
        /// </summary>
        private void OrientCameraToSlicePlane()
        {
            switch (slicePlaneControls.orientation)
            {
                case SlicePlaneOrientation.Axial_Up:
                case SlicePlaneOrientation.Axial_Down:
                    cameraController.OrientCamera(axial.position, axial.rotation);
                    break;
                case SlicePlaneOrientation.Sagittal_Left:
                case SlicePlaneOrientation.Sagittal_Right:
                    cameraController.OrientCamera(sagittal.position, sagittal.rotation);
                    break;
                case SlicePlaneOrientation.Coronal_Anterior:
                case SlicePlaneOrientation.Coronal_Posterior:
                    cameraController.OrientCamera(coronal.position, coronal.rotation);
                    break;
            }
        }
        #endregion

        #region I3DViewFlowControls Implementation

        public event Action LoadDicom;
        public event Action LoadCase;
        public event Action<short> RecreateMesh;
        public event Action<bool> SeedSet;
        public event Action DoSegmentation;
        public event Action RunSolver;
        public event Action StopSolver;
        /// <summary>
        /// Hooks the flow buttons to the public events. The two load buttons and the DICOM loading
        /// panel are optional and null-checked; the other buttons and panels must be assigned.
        /// </summary>
        private void InitFlowEvents()
        {
            if(loadDicomButton != null)
            {
                loadDicomButton.onClick.AddListener(() => LoadDicom?.Invoke());
            }

            if(loadCaseButton != null)
            {
                loadCaseButton.onClick.AddListener(() => LoadCase?.Invoke());
            }
            
            // Segmentation goes through OnDoSegmentationPressed so the marking selection is
            // cleared before DoSegmentation is raised; stopping goes through OnStopSolverPressed
            // so both solver buttons are locked first.
            doSegmentButton.onClick.AddListener(() => OnDoSegmentationPressed());
            runSolverButton.onClick.AddListener(() => RunSolver?.Invoke());          
            stopSolverButton.onClick.AddListener(() => OnStopSolverPressed());            
            // The threshold is cast to short, which truncates toward zero: a slider value of 299.7
            // is sent as 299.
            recreateMeshButton.onClick.AddListener(() => RecreateMesh?.Invoke((short)boneThresholdSlider.value));

            // Any expand or collapse of these panels triggers a layout pass in the panel manager,
            // which therefore must exist before this runs (Initialize creates it first).
            if (dicomLoadingPanel != null)
            {
                dicomLoadingPanel.OnContentToggled += panelManager.AutoMinimizePanels;
            }
            adjustThresholdPanel.OnContentToggled += panelManager.AutoMinimizePanels;
            segmentationPanel.OnContentToggled += panelManager.AutoMinimizePanels;
            analyzerPanel.OnContentToggled += panelManager.AutoMinimizePanels;
        }
        #endregion

        #region I3DViewVisibilityControls Implementation

        public event Action<bool> PatientVisibilityToggled;
        public event Action<bool> SlicePlaneVisibilityToggled;
        public event Action<bool> AnalysisVisibilityToggled;
        public event Action<bool> CorrectedVisibilityToggled;
       
        /// <summary>
        /// The four main toggles only raise public events. Initialize subscribes this view's own
        /// handlers to those events, so outside listeners and the view react to the same change.
        /// </summary>
        private void InitVisibilityControls()
        {
            patientVisibilityToggle.onValueChanged.AddListener((bool value) => PatientVisibilityToggled?.Invoke(value));
            slicePlaneVisibilityToggle.onValueChanged.AddListener((bool value) => SlicePlaneVisibilityToggled?.Invoke(value));
            analysisVisibilityToggle.onValueChanged.AddListener((bool value) => AnalysisVisibilityToggled?.Invoke(value));
            correctedVisibilityToggle.onValueChanged.AddListener((bool value) => CorrectedVisibilityToggled?.Invoke(value));

            // The labeled toggles act on the tree views by item type instead of on objects
            // directly, so every matching tree item switches at once.
            analyzedObjectsVisibilityToggle.OnToggleValueChanged += SetAnalyzedObjectsVisibility;
            correctedObjectsVisibilityToggle.OnToggleValueChanged += SetCorrectedObjectsVisibility;
            analyzedMeshesVisibilityToggle.OnToggleValueChanged += SetAnalyzedMeshesVisibility;
            correctedMeshesVisibilityToggle.OnToggleValueChanged += SetCorrectedMeshesVisibility;
            analyzedAxesVisibilityToggle.OnToggleValueChanged += SetAnalyzedAxesVisibility;
            contoursVisibilityToggle.OnToggleValueChanged += SetContoursVisibility;

            // Landmark and measurement point toggles are optional and only subscribed when
            // assigned.
            if (landmarksVisibilityToggle != null)
                landmarksVisibilityToggle.OnToggleValueChanged += SetLandmarksVisibility;

            if (measurementPointsVisibilityToggle != null)
                measurementPointsVisibilityToggle.OnToggleValueChanged += SetMeasurementPointsVisibility;
        }
        #endregion

        public AnalysisMessageViewer GetAnalysisMessageViewer()
        {
            return analysisMessageViewer;
        }

        #region ITabView Implementation
        /// <summary>
        /// Returns all eight panels, including the display option panels that the panel manager
        /// does not auto-minimize; entries may be null when the DICOM loading panel is not
        /// assigned.
        /// </summary>
        public PanelBox[] GetPanels()
        {
            return new PanelBox[] { dicomLoadingPanel, adjustThresholdPanel, markingPanel, segmentationPanel, analyzerPanel,
                displayOptionsPanel, analysisDisplayOptionsPanel, correctionDisplayOptionsPanel };
        }

        public void SetVisible(bool value)
        {
            this.gameObject.SetActive(value);
        }

        public int viewIndex { get; set; }

        /// <summary>
        /// Reads the remove-metal toggle live; Clear turns it off.
        /// </summary>
        public bool ShowRemovedMetal => removeMetalToggle.isOn;
        #endregion

        #region MonoBehavior Implementation
        /// <summary>
        /// Must be called before Start and Update, which use the camera controller, panel manager,
        /// cloned material and text slots created here. Order inside matters: the patient slot
        /// exists before its handlers are wired, and InitSegmentationControls creates the label
        /// parent that SetPatientMeshVisibility later toggles.
        /// </summary>
        public void Initialize()
        {
            cameraController = GetComponent<CameraController>();
            panelManager = new PanelManager();

            // Without a DICOM loading panel, the manager gets the remaining four panels only, so
            // it never sees a null entry.
            if(dicomLoadingPanel == null)
            {
                panelManager.AssignPanels(new PanelBox[] { adjustThresholdPanel, markingPanel, segmentationPanel, analyzerPanel });
            }
            else
            {
                panelManager.AssignPanels(new PanelBox[] { dicomLoadingPanel, adjustThresholdPanel, markingPanel, segmentationPanel, analyzerPanel });
            }
            main3DViewControls = GetComponent<Main3DViewControls>();
            // Kept as an interface reference so Update reads the selected region through
            // IMeshSegmentationControls, the same way outside code does.
            meshSegmentationControls = this;

            // Material setup
            _patientMaterial = Instantiate(patientMaterial);
            // Raising the render queue by one draws the patient mesh after objects that use the
            // unmodified queue.
            _patientMaterial.renderQueue += 1;

            // DICOM window slider setup
            dicomLevelSlider.onValueChanged.AddListener((float value) => dicomWindowChanged = true);
            dicomWindowSlider.onValueChanged.AddListener((float value) => dicomWindowChanged = true);

            viewTarget = _viewTarget;

            // Text overlay setup
            topLeftTextSlot = new TextDisplaySlot(topLeftTextObject);
            topRightTextSlot = new TextDisplaySlot(topRightTextObject);
            bottomLeftTextSlot = new TextDisplaySlot(bottomLeftTextObject);
            bottomRightTextSlot = new TextDisplaySlot(bottomRightTextObject);

            // All four corners start hidden; SetPatient fills and shows only the top-left slot.
            topLeftTextSlot.SetVisible(false);
            topRightTextSlot.SetVisible(false);
            bottomLeftTextSlot.SetVisible(false);
            bottomRightTextSlot.SetVisible(false);

            overlay.SetActive(false);

            // Color maps panel setup
            analysisOptionsPanel.SetVisible(false);
            analysisColorMapsPanel.SetVisible(false);
            // Active disablers block the analysis and correction toggles until results exist;
            // OnSolverComplete and SetCorrectedObjects lift them.
            analysisVisibilityToggleDisabler.SetActive(true);

            correctionOptionsPanel.SetVisible(false);
            correctionColorMapsPanel.SetVisible(false);
            correctionVisibilityToggleDisabler.SetActive(true);

            // Patient mesh setup
            patientMeshSlot = new MeshDisplaySlot(this.transform, _patientMaterial, "PatientMesh");
            // The collider gets its mesh later, when marking starts. Clicks then hit the patient
            // mesh, and RaycastMesh finds the MeshSegmentation added on the same object.
            patientMeshSlot.AddComponent<MeshCollider>();
            patientMeshSegmentation = patientMeshSlot.AddComponent<MeshSegmentation>();
            // Each seed placed on the patient mesh creates a floating label for its region.
            patientMeshSegmentation.MeshRegionSeedSet += CreateSegmentationLabel;

            PatientVisibilityToggled += SetPatientMeshVisibility;
            SlicePlaneVisibilityToggled += SetSlicePlaneVisibility;
            AnalysisVisibilityToggled += SetAnalysisVisibility;
            CorrectedVisibilityToggled += SetCorrectedVisibility;

            // Failure message viewer
            analysisMessageViewer.Initialize();
            analysisMessageViewer.SetVisible(false);
            // Opens the solver log popup with a null argument whenever the viewer asks to show
            // messages.
            analysisMessageViewer.ViewMessages += () => PopupUtility.OpenSolverLogPopup(null);

            InitFlowEvents();
            InitVisibilityControls();

            InitSegmentationControls();

            slicePlaneController.dicomControls = this;
            slicePlaneController.SetSlicePlaneControls(main3DViewControls);
            // The slice plane controller starts disabled. It gets the view as DICOM window source
            // and main3DViewControls as its plane controls first.
            slicePlaneController.enabled = false;

            slicePlaneControls = main3DViewControls;


            slicePlaneControls.OnOrientSlicePlane += OrientCameraToSlicePlane;

            measureLengthButton.onClick.AddListener(() => SetManualMeasurementMode(ManualMeasurementMode.MeasureLength));
            measureAngleButton.onClick.AddListener(() => SetManualMeasurementMode(ManualMeasurementMode.MeasureAngle));
            // Default colors must be captured before SetManualMeasurementMode runs, because that
            // call paints both buttons from buttonDefaultColors.
            buttonDefaultColors = measureAngleButton.colors;
            SetManualMeasurementMode(ManualMeasurementMode.None);
        }

        /// <summary>
        /// Relies on Initialize having run: it sets up the camera controller created there and
        /// finishes by calling ResetSegmentationHelper, which needs meshRegions built just above.
        /// </summary>
        private void Start()
        {
            adjustThresholdPanel.Disable(true, false);
            markingPanel.Disable(true, false);
            // The segmentation panel is the only one disabled with true as its second argument,
            // here and in Clear.
            segmentationPanel.Disable(true, true);
            analyzerPanel.Disable(true, false);
            displayOptionsPanel.Disable(true, false);

            analysisDisplayOptionsPanel.SetVisible(false);
            correctionDisplayOptionsPanel.SetVisible(false);

            manualMeasurementsPanel.SetVisible(false);
            if (ProductManager.useLimitedFeatures)
            {
                loadCaseButton.gameObject.SetActive(false);
            }
            cameraController.controls = main3DViewControls;
            cameraController.Initialize(alignedTransform);
            cameraController.enabled = false;

            // Names and abbreviations are read in parallel, so both lists must list the helper
            // meshes in the same order.
            List<string> segmentationHelperNames = segmentationHelper.GetMeshNames();
            List<string> segmentationHelperNameAbbreviations = segmentationHelper.GetMeshNameAbbreviations();

            segmentationHelperNames.Add(otherRegionName);

            if (!segmentationDropdown.isActiveAndEnabled)
            {
                segmentationDropdown.gameObject.SetActive(true);
            }

            // Each region below is linked to the dropdown entry of the same name, so the dropdown
            // has to be filled from this same list first.
            segmentationDropdown.SetValues(segmentationHelperNames);

            // Example: three helper meshes plus "Other" give four names and an array of five. Slot
            // 0 is null, slots 1 to 3 hold the bones with Index 1 to 3, and slot 4 holds Other.
            meshRegions = new MeshRegion[segmentationHelperNames.Count + 1];
            meshRegions[0] = null;
            defaultColor = colorSettings.GetSegmentationBoneColor(0);
            int regionIndex = 1;
            int meshIndex = 0;
            // Stops one short of the last slot, which is filled with the Other region below; each
            // bone's Index equals its array slot.
            while(regionIndex < (meshRegions.Length - 1))
            {
                meshRegions[regionIndex] = new MeshRegion(regionIndex, segmentationHelperNames[meshIndex],
                    segmentationHelperNameAbbreviations[meshIndex], colorSettings.GetSegmentationBoneColor(regionIndex), segmentationDropdown.values[segmentationHelperNames[meshIndex]].gameObject.GetComponent<ColorIconButton>());
                regionIndex++;
                meshIndex++;
            }

            // Other gets Index 100 and its own color. Its abbreviation is its full name.
            meshRegions[meshRegions.Length - 1] = new MeshRegion(otherRegionIndex, otherRegionName, otherRegionName, colorSettings.otherColor, segmentationDropdown.values[otherRegionName].gameObject.GetComponent<ColorIconButton>());

            foreach (CustomDropdown.Value value in segmentationDropdown.GetValues())
            {
                value.OnValueSelected += OnSegmentationValueSelected;
            }

            // Hides the marking controls, resets every region and greys all status icons so
            // marking starts from a clean state.
            ResetSegmentationHelper();
        }

        /// <summary>
        /// Calling SetAnalyzerButtonState(false, false) re-enables run and disables stop before
        /// StopSolver is raised.
        /// </summary>
        private void OnStopSolverPressed()
        {
            SetAnalyzerButtonState(false, false);
            StopSolver?.Invoke();
        }
        #endregion

        /// <summary>
        /// Loads a new patient. Order matters: the mesh is set and segmentation gets the region
        /// table before the camera and slice plane are fitted to the image bounds. Setting enabled
        /// at the end starts Update.
        /// </summary>
        public void SetPatient(Mesh mesh, MedicalImage<short> image, Quaternion rotation)
        {
            alignedTransform.position = image.GetBounds().center;
            alignedTransform.rotation = rotation;

            patientMeshSlot.SetMesh(mesh);
            // Turning the toggle on raises PatientVisibilityToggled, which shows the mesh, enables
            // its collider and shows the label parent.
            patientVisibilityToggle.isOn = true;

            patientMeshSegmentation.Initialize(meshRegions);

            // Initialization of other objects dependent on the bounds of the mesh.
            cameraController.enabled = true;

            // The camera uses the image bounds, not the mesh bounds, with the same 1.5 factor as
            // SetViewTarget.
            cameraController.InitializeBounds(image.GetBounds(), 1.5f);

            slicePlaneController.Initialize(image, alignedTransform);
            slicePlaneController.isVisible = false;

            List<TextDisplayField> fields = new List<TextDisplayField>
            {
                new TextDisplayField("Name", image.metadata.patientName),
                new TextDisplayField("ID", image.metadata.patientID),
                new TextDisplayField("AC Number", image.metadata.accessionNumber),
                new TextDisplayField("Body Part", image.metadata.bodyPart),
                new TextDisplayField("Laterality", image.metadata.laterality),
            };

            overlay.SetActive(true);

            // The threshold slider starts at the HU value the mesh was built with, and the marker
            // is moved to the handle so it shows that value.
            boneThresholdSlider.value = image.meshHU;
            currentThresholdIndicator.GetComponent<RectTransform>().localPosition = new Vector3(boneThresholdSlider.handleRect.localPosition.x, 0, 0);

            topLeftTextSlot.SetTitle("Patient");
            topLeftTextSlot.SetFields(fields);
            topLeftTextSlot.SetVisible(true);

            adjustThresholdPanel.Enable();
            // Only the adjust-threshold panel is named for auto-minimizing, so the others collapse
            // around it.
            panelManager.AutoMinimizePanels(adjustThresholdPanel);

            markingPanel.Enable();

            displayOptionsPanel.Enable();

            enabled = true;
        }

        /// <summary>
        /// Swaps meshes into existing analyzed objects whose key equals the mesh name. Meshes with
        /// no matching object are ignored, and corrected objects are never touched.
        /// </summary>
        public void ReplaceMeshes(List<Mesh> meshes)
        {
            foreach (Mesh mesh in meshes)
            {
                foreach (KeyValuePair<string, AnalyzedObject> kvp in analyzedObjects)
                {
                    if (kvp.Key == mesh.name)
                    {
                        kvp.Value.SetMesh(mesh);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Switches the view to analysis results: only the analysis toggle stays on, the HU map is
        /// chosen, both distance map sliders get the range 0 to 10, and the patient mesh is colored
        /// by region. The patient segmentation instance then also serves as the analyzed
        /// segmentation.
        /// </summary>
        public void OnSolverComplete()
        {
            analysisVisibilityToggle.isOn = true;
            correctedVisibilityToggle.isOn = false;
            patientVisibilityToggle.isOn = false;
            slicePlaneVisibilityToggle.isOn = false;
            analysisVisibilityToggleDisabler.SetActive(false);

            analysisColorMapsPanel.SetHUValuesToggleState(true);


            analysisColorMapsPanel.SetDistanceMapSliderRange(0, 10);
            correctionColorMapsPanel.SetDistanceMapSliderRange(0, 10);

            patientMeshSegmentation.ColorMesh();
            notificationArea.SetActive(false);
            analyzedSegmentation = patientMeshSegmentation;
        }

        /// <summary>
        /// true shows a warning that the render no longer matches the analysis; false hides the
        /// warning area and the message viewer.
        /// </summary>
        public void OnAnalysisBasisChanged(bool isChanged)
        {
            if (isChanged)
            {
                notificationArea.SetActive(true);
                warningBanner.Show(new Notification("Current 3D render and its segmentation do not correspond with the analyzed models, please run the analyzer to update the models and measurements"));
            }
            else
            {
                notificationArea.SetActive(false);
                analysisMessageViewer.SetVisible(false);
            }
        }

        /// <summary>
        /// Rebuilds all analyzed objects under a fresh parent. colorMaps runs parallel to meshes,
        /// with [i][0] holding HU values and [i][1] distance values for mesh i. Metal and screw
        /// meshes get only the metal material: no maps, contour or collider. Axes, landmarks and
        /// measurement points are attached by name, and the tree view is rebuilt to match.
        /// </summary>
        public void SetAnalyzedObjects(Mesh[] meshes, float[][][] colorMaps, Axis[] axes,
            Dictionary<string, int[]> landmarks = null, Point[] measurementPoints = null)
        {
            // A previous parent is destroyed with all its children and the map emptied, so
            // repeated calls do not add up.
            if(analyzedObjectsParent != null)
            {
                Destroy(analyzedObjectsParent.gameObject);
                analyzedObjects.Clear();
            }

            analyzedObjectsParent = new GameObject("Analyzed Objects Slot").transform;
            analyzedObjectsParent.parent = this.transform;

            manualMeasurementsPanel.SetVisible(true);

            for (int i = 0; i < meshes.Length; i++)
            {
                string name = meshes[i].name;
                analyzedObjects.Add(name, new AnalyzedObject(name, analyzedObjectsParent));

                if (name.StartsWith("Metal") || name.StartsWith("Screw"))
                {
                    analyzedObjects[name].AddMesh(meshes[i], metalMaterial);
                }
                else
                {
                    analyzedObjects[name].AddMesh(meshes[i], _patientMaterial);

                    Color[] colorMap = new Color[colorMaps[i][0].Length];

                    float min = -1000;
                    float max = 1000f;
                    for (int j = 0; j < colorMap.Length; j++)
                    {
                        // HU values are mapped linearly from -1000..1000 to 0..1 and clamped.
                        // Example: 0 HU gives 0.5, so red is 0.5 × 0.89 × 1.4 ≈ 0.623 and alpha
                        // 0.5. At 1000 HU red is 1.246, above 1.
                        float value = (colorMaps[i][0][j] - min) / (max - min);
                        value = value < 0 ? 0 : value > 1 ? 1 : value;
                        // Color values are multiplied by 1.4
                        colorMap[j] = new Color(value * 0.89f * 1.4f, value * 0.855f * 1.4f, value * 0.788f * 1.4f, 0.5f);
                    }

                    analyzedObjects[name].AddHUValuesMap(colorMap);
                    analyzedObjects[name].AddDistanceMap(colorMaps[i][1]);

                    // Each non-metal mesh gets its own contour instance, traced by the slice plane
                    // controller and shown only if the slice plane toggle is on.
                    AdvancedContour contour = Instantiate(contourPrefab);
                    slicePlaneController.SetOutline(meshes[i], contour);

                    analyzedObjects[name].AddContour(contour);
                    analyzedObjects[name].SetContourVisible(slicePlaneVisibilityToggle.isOn);
                    analyzedObjects[name].AddMeshCollider();
                }
            }
            analyzedMeshesVisibilityToggle.SetValue(true);
            contoursVisibilityToggle.SetValue(false);

            // Only visible axes are added, each to every object whose name starts the axis name.
            // An axis named "Tibia_Mech" joins an object named "Tibia", and can match several
            // objects whose names share a prefix.
            foreach (Axis axis in axes)
            {
                if (axis.visible)
                {
                    foreach (AnalyzedObject analyzedObject in analyzedObjects.Values)
                    {
                        if (axis.name.StartsWith(analyzedObject.Name))
                        {
                            analyzedObject.AddAxis(axis);
                        }
                    }
                }
            }

            analyzedAxesVisibilityToggle.SetValue(true);

            // Landmark keys must equal analyzed object names; a key with no object makes the
            // dictionary indexer throw. With no landmarks the toggle is hidden.
            if (landmarks?.Count > 0)
            {
                foreach (KeyValuePair<string,int[]> kvp in landmarks)
                {
                    analyzedObjects[kvp.Key].AddLandmarks(kvp.Value, pointMaterial);
                }
                landmarksVisibilityToggle.SetVisible(true);
                landmarksVisibilityToggle.SetValue(true);
            }
            else
            {
                landmarksVisibilityToggle.SetVisible(false);
            }

            // Points are matched to objects by name prefix like axes. The toggle is shown only if
            // at least one point is visible.
            if ((measurementPoints != null) && (measurementPoints.Length > 0))
            {
                bool visibleMeasurementPointsExist = false;
                foreach (Point point in measurementPoints)
                {
                    if (point.visible) // Only set visible measurement points, so disable the panel if all are invisible
                    {
                        visibleMeasurementPointsExist = true;
                        foreach (AnalyzedObject analyzedObject in analyzedObjects.Values)
                        {

                            if (point.name.StartsWith(analyzedObject.Name))
                            {
                                analyzedObject.AddMeasurementPoint(point, pointMaterial);
                            }
                        }
                    }
                }
                if (visibleMeasurementPointsExist)
                {
                    measurementPointsVisibilityToggle.SetVisible(true);
                    measurementPointsVisibilityToggle.SetValue(true);
                }
                else
                {
                    measurementPointsVisibilityToggle.SetVisible(false);
                }
            }
            else
            {
                measurementPointsVisibilityToggle.SetVisible(false);
            }

            analysisColorMapsPanel.Initialize(analyzedObjects);

            analyzedObjectsTreeView.DeleteAllItems();

            // Child item labels matter: SetAnalysisVisibility later finds them by exact "3D Model"
            // and "Contour" and by the prefixes "Ax", "Landmark" and "Measurement Point", which
            // cover both singular and plural labels.
            foreach (AnalyzedObject analyzedObject in analyzedObjects.Values)
            {
                TreeItem analyzedObjectItem = analyzedObjectsTreeView.AddItem(analyzedObject.Name, ItemType.AnalyzedObject, StringUtility.FormatDMeshName);
                analyzedObjectItem.VisibilityToggled += OnAnalyzedObjectToggled;

                analyzedObjectItem.AddChildItem("3D Model", ItemType.Mesh).VisibilityToggled += analyzedObject.SetMeshVisible;

                int axesCount = analyzedObject.GetAxes().Count;
                if (axesCount > 0)
                {
                    // Singular or plural label by count: one axis is labeled "Axis", two or more
                    // "Axes".
                    string text = axesCount > 1 ? "Axes" : "Axis";

                    analyzedObjectItem.AddChildItem(text, ItemType.AxesParent).VisibilityToggled += analyzedObject.SetAxesVisible;
                }

                int landmarksCount = analyzedObject.GetLandmarks().Count;
                if (landmarksCount > 0)
                {
                    string text = landmarksCount > 1 ? "Landmarks" : "Landmark";

                    analyzedObjectItem.AddChildItem(text, ItemType.LandmarksParent).VisibilityToggled += analyzedObject.SetLandmarksVisible;
                }

                int measurementPointCount = analyzedObject.GetMeasurementPoints().Count;
                if (measurementPointCount > 0)
                {
                    string text = measurementPointCount > 1 ? "Measurement Points" : "Measurement Point";

                    analyzedObjectItem.AddChildItem(text, ItemType.MeasurementPtsParent).VisibilityToggled += analyzedObject.SetMeasurementPointsVisible;
                }

                if (analyzedObject.GetContour() != null)
                {
                    analyzedObjectItem.AddChildItem("Contour", ItemType.Contour, StringUtility.FormatDMeshName, false).VisibilityToggled += analyzedObject.SetContourVisible;
                }

                analyzedObjectItem.Collapse();
            }

            analyzedObjectsVisibilityToggle.SetValue(true);
        }

        /// <summary>
        /// Rebuilds corrected objects like SetAnalyzedObjects, with the same HU color mapping,
        /// metal rule and contours, but without axes, landmarks or measurement points. It ends with
        /// the corrected view shown and the analysis view hidden.
        /// </summary>
        public void SetCorrectedObjects(Mesh[] meshes, float[][][] colorMaps)
        {
            if (correctedObjectsParent != null)
            {
                Destroy(correctedObjectsParent.gameObject);
                correctedObjects.Clear();
            }

            analysisVisibilityToggle.isOn = true;

            correctedObjectsParent = new GameObject("Corrected Objects Slot").transform;
            correctedObjectsParent.parent = this.transform;

            for (int i = 0; i < meshes.Length; i++)
            {
                string name = meshes[i].name;
                correctedObjects.Add(name, new AnalyzedObject(name, correctedObjectsParent));

                if (name.StartsWith("Metal") || name.StartsWith("Screw"))
                {
                    correctedObjects[name].AddMesh(meshes[i], metalMaterial);
                }
                else
                {
                    correctedObjects[name].AddMesh(meshes[i], _patientMaterial);

                    Color[] colorMap = new Color[colorMaps[i][0].Length];

                    float min = -1000;
                    float max = 1000f;
                    for (int j = 0; j < colorMap.Length; j++)
                    {
                        float value = (colorMaps[i][0][j] - min) / (max - min);
                        value = value < 0 ? 0 : value > 1 ? 1 : value;
                        colorMap[j] = new Color(value * 0.89f * 1.4f, value * 0.855f * 1.4f, value * 0.788f * 1.4f, 0.5f);
                    }

                    correctedObjects[name].AddHUValuesMap(colorMap);
                    correctedObjects[name].AddDistanceMap(colorMaps[i][1]);


                    AdvancedContour contour = Instantiate(contourPrefab);
                    slicePlaneController.SetOutline(meshes[i], contour);

                    correctedObjects[name].AddContour(contour);
                    correctedObjects[name].SetContourVisible(slicePlaneVisibilityToggle.isOn);
                    correctedObjects[name].AddMeshCollider();
                }
            }

            correctedMeshesVisibilityToggle.SetValue(true);

            correctionColorMapsPanel.Initialize(correctedObjects);

            correctedObjectsTreeView.DeleteAllItems();

            foreach (AnalyzedObject analyzedObject in correctedObjects.Values)
            {
                TreeItem analyzedObjectItem = correctedObjectsTreeView.AddItem(analyzedObject.Name, ItemType.AnalyzedObject, StringUtility.FormatDMeshName);
                analyzedObjectItem.AddChildItem("3D Model", ItemType.Mesh).VisibilityToggled += analyzedObject.SetMeshVisible;

                if (analyzedObject.GetContour() != null)
                {

                    analyzedObjectItem.AddChildItem("Contour", ItemType.Contour, StringUtility.FormatDMeshName, false).VisibilityToggled += analyzedObject.SetContourVisible;
                }

                analyzedObjectItem.Collapse();
                // The correction toggle is unlocked only if at least one corrected object was
                // added.
                correctionVisibilityToggleDisabler.SetActive(false);
            }

            // Turning corrected on raises SetCorrectedVisibility, which also hides the analysis
            // options; the analysis toggle is set off here as well.
            analysisVisibilityToggle.isOn = false;
            correctedVisibilityToggle.isOn = true;

            correctedObjectsVisibilityToggle.SetValue(true);
        }

        /// <summary>
        /// When any analyzed object is switched on while the sub-object toggles are locked, they
        /// are unlocked. Switching an object off never locks them again.
        /// </summary>
        private void OnAnalyzedObjectToggled(bool value)
        {
            if (analyzedSubobjectsTogglesDisabler.activeInHierarchy)
            {
                if (value)
                {
                    analyzedSubobjectsTogglesDisabler.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Hides or shows the mesh, its collider and the segmentation labels together, so a hidden
        /// mesh cannot be marked by a ray hit.
        /// </summary>
        private void SetPatientMeshVisibility(bool value)
        {
            patientMeshSlot.SetVisible(value);
            patientMeshSlot.GetComponent<MeshCollider>().enabled = value;
            segmentationLabelParent.gameObject.SetActive(value);
        }

        /// <summary>
        /// Each contour is set to the state of its own "Contour" tree item instead of to value, so
        /// a contour the user turned off stays off when the plane is shown.
        /// </summary>
        private void SetSlicePlaneVisibility(bool value)
        {
            slicePlaneController.isVisible = value;

            // In angle mode the slice plane buttons stay hidden even when the plane is shown.
            if (manualMeasurementMode == ManualMeasurementMode.MeasureAngle)
            {
                slicePlaneControlsButtons.SetActive(false);
            }

            foreach (AnalyzedObject analyzedObject in analyzedObjects.Values)
            {
                if (analyzedObject.GetContour() != null)
                {
                    analyzedObject.SetContourVisible(analyzedObjectsTreeView.GetItem(analyzedObject.Name).GetChildItem("Contour", SearchType.Equals).IsVisible);
                }
            }

            foreach (AnalyzedObject analyzedObject in correctedObjects.Values)
            {
                if (analyzedObject.GetContour() != null)
                {
                    analyzedObject.SetContourVisible(correctedObjectsTreeView.GetItem(analyzedObject.Name).GetChildItem("Contour", SearchType.Equals).IsVisible);
                }
            }
        }

        /// <summary>
        /// Showing analysis re-applies each object's tree-item states and hides the correction
        /// options and toggle, so analysis and correction are never shown together. Hiding turns
        /// every part of every analyzed object off.
        /// </summary>
        private void SetAnalysisVisibility(bool value)
        {
            analysisOptionsPanel.SetVisible(value);
            analysisOptionsPanel.isEnabled = value;

            analysisDisplayOptionsPanel.SetVisible(value);
            analysisDisplayOptionsPanel.isEnabled = value;

            analysisColorMapsPanel.SetVisible(value);

            if (value)
            {
                foreach (AnalyzedObject analyzedObject in analyzedObjects.Values)
                {
                    TreeItem analyzedObjectItem = analyzedObjectsTreeView.GetItem(analyzedObject.Name);
                    // Objects whose tree item is off stay hidden; the child items are consulted
                    // only for visible objects.
                    if (analyzedObjectItem.IsVisible)
                    {
                        analyzedObject.SetMeshVisible(analyzedObjectItem.GetChildItem("3D Model", SearchType.Equals).IsVisible);

                        if (analyzedObject.GetContour() != null)
                        {
                            analyzedObject.SetContourVisible(analyzedObjectItem.GetChildItem("Contour", SearchType.Equals).IsVisible);
                        }

                        if (analyzedObject.GetAxes().Count > 0)
                        {
                            analyzedObject.SetAxesVisible(analyzedObjectItem.GetChildItem("Ax", SearchType.StartsWith).IsVisible);
                        }

                        if (analyzedObject.GetLandmarks().Count > 0)
                        {
                            analyzedObject.SetLandmarksVisible(analyzedObjectItem.GetChildItem("Landmark", SearchType.StartsWith).IsVisible);
                        }

                        if (analyzedObject.GetMeasurementPoints().Count > 0)
                        {
                            analyzedObject.SetMeasurementPointsVisible(analyzedObjectItem.GetChildItem("Measurement Point", SearchType.StartsWith).IsVisible);
                        }
                    }
                }

                analysisColorMapsPanel.ResetToggleState();

                correctionOptionsPanel.SetVisible(false);
                correctedVisibilityToggle.isOn = false;

                manualMeasurementsPanel.SetVisible(true);
            }
            else
            {
                foreach (AnalyzedObject analyzedObject in analyzedObjects.Values)
                {
                    analyzedObject.SetMeshVisible(false);
                    analyzedObject.SetContourVisible(false);
                    analyzedObject.SetAxesVisible(false);
                    analyzedObject.SetLandmarksVisible(false);
                    analyzedObject.SetMeasurementPointsVisible(false);
                }

                // Update manual measurement points
                if (!measurementToolFor3DView.IsMeasured)
                {
                    measurementToolFor3DView.Clear();
                }
            }
        }

        /// <summary>
        /// Mirror of SetAnalysisVisibility for corrected objects, which only have meshes and
        /// contours; showing them turns the analysis toggle off.
        /// </summary>
        private void SetCorrectedVisibility(bool value)
        {
            correctionOptionsPanel.SetVisible(value);
            correctionOptionsPanel.isEnabled = value;

            correctionDisplayOptionsPanel.SetVisible(value);
            correctionDisplayOptionsPanel.isEnabled = value;

            correctionColorMapsPanel.SetVisible(value);

            if (value)
            {
                foreach (AnalyzedObject analyzedObject in correctedObjects.Values)
                {
                    TreeItem analyzedObjectItem = correctedObjectsTreeView.GetItem(analyzedObject.Name);
                    if (analyzedObjectItem.IsVisible)
                    {
                        analyzedObject.SetMeshVisible(analyzedObjectItem.GetChildItem("3D Model", SearchType.Equals).IsVisible);

                        if (analyzedObject.GetContour() != null)
                        {
                            analyzedObject.SetContourVisible(analyzedObjectItem.GetChildItem("Contour", SearchType.Equals).IsVisible);
                        }


                    }
                }

                correctionColorMapsPanel.ResetToggleState();

                analysisOptionsPanel.SetVisible(false);
                analysisVisibilityToggle.isOn = false;

                manualMeasurementsPanel.SetVisible(true);
            }
            else
            {
                foreach (AnalyzedObject analyzedObject in correctedObjects.Values)
                {
                    analyzedObject.SetMeshVisible(false);
                    analyzedObject.SetContourVisible(false);
                }

                // Update manual measurement points
                if (!measurementToolFor3DView.IsMeasured)
                {
                    measurementToolFor3DView.Clear();
                }
            }
        }

        /// <summary>
        /// Choosing the mode that is already active switches to None, so each measure button works
        /// as an on/off switch. Every call first resets the hint text, the length tool, camera
        /// controls and slice plane buttons, then applies the chosen mode's materials and controls.
        /// </summary>
        private void SetManualMeasurementMode(ManualMeasurementMode mode)
        {
            void SetButtonColors(Button button, bool active)
            {
                button.colors = active ? buttonSelectedColors : buttonDefaultColors;
            }

            if (mode == manualMeasurementMode)
            {
                mode = ManualMeasurementMode.None;
            }

            typeOfValueTmPro.text = "SELECT MODE TO BEGIN";
            measurementToolFor3DView.Clear();

            cameraControlsFor3DView.SetActive(true);

            // Slice plane buttons come back only if the plane is shown; angle mode hides them
            // again below.
            if (slicePlaneVisibilityToggle.isOn) slicePlaneControlsButtons.SetActive(true);

            manualMeasurementMode = mode;

            SetButtonColors(measureLengthButton, mode == ManualMeasurementMode.MeasureLength);
            SetButtonColors(measureAngleButton, mode == ManualMeasurementMode.MeasureAngle);
            main3DViewControls.enabled = true;
            measurementToolFor3DView.IsMeasurable = false;
            canvasAngleMeasurementTool.SetActive(false);
            switch (manualMeasurementMode)
            {
                case ManualMeasurementMode.None:
                    main3DViewControls.enabled = true;

                    // None restores metal or patient material per mesh name, the same choice
                    // SetAnalyzedObjects made, and checks both parents for null because it also
                    // runs before any results exist.
                    if (analyzedObjectsParent != null)
                    {
                        foreach (Transform child in analyzedObjectsParent)
                        {
                            child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = GetDefaultMaterial(child);
                        }
                    }

                    if (correctedObjectsParent != null)
                    {
                        foreach (Transform child in correctedObjectsParent)
                        {
                            child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = GetDefaultMaterial(child);
                        }
                    }
                    break;
                case ManualMeasurementMode.MeasureLength:
                    typeOfValueTmPro.text = "CLICK ON MODEL";
                    measurementToolFor3DView.IsMeasurable = true;
                    // Same material rule as in Update, applied at once so the switch shows on the
                    // first frame.
                    if (measurementToolFor3DView.IsMeasured)
                    {
                        foreach (Transform child in analyzedObjectsParent)
                        {
                            child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = ghostMaterial;
                        }
                        if (correctedObjectsParent != null)
                        {
                            foreach (Transform child in correctedObjectsParent)
                            {
                                child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = ghostMaterial;
                            }
                        }
                    }
                    else
                    {
                        foreach (Transform child in analyzedObjectsParent)
                        {
                            child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = boneMaterial1;
                        }
                        if (correctedObjectsParent != null)
                        {

                            foreach (Transform child in correctedObjectsParent)
                            {
                                child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = boneMaterial1;
                            }
                        }
                    }
                    break;
                case ManualMeasurementMode.MeasureAngle:
                    typeOfValueTmPro.text = "CLICK ON SCREEN";
                    canvasAngleMeasurementTool.SetActive(true);

                    // Angle measuring is done on a screen canvas, so view controls and camera
                    // buttons are disabled while it is active.
                    main3DViewControls.enabled = false;
                    cameraControlsFor3DView.SetActive(false);
                    slicePlaneControlsButtons.SetActive(false);

                    foreach (Transform child in analyzedObjectsParent)
                    {
                        child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = _patientMaterial;
                    }

                    if (correctedObjectsParent != null)
                    {
                        foreach (Transform child in correctedObjectsParent)
                        {
                            child.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = _patientMaterial;
                        }
                    }
                    break;
            }
        }


        /// <summary>
        /// Reads the name of the mesh on the slot's first child; a name starting with "Metal" or
        /// "Screw" gets metalMaterial, any other gets the patient material.
        /// </summary>
        private Material GetDefaultMaterial(Transform child)
        {
            string meshName = child.GetChild(0).gameObject.GetComponent<MeshFilter>().sharedMesh.name;
            return (meshName.StartsWith("Metal") || meshName.StartsWith("Screw")) ? metalMaterial : _patientMaterial;
        }

        /// <summary>
        /// Besides the tree visibility, the sub-object toggles are locked while objects are hidden,
        /// and an unfinished length measurement is cleared.
        /// </summary>
        private void SetAnalyzedObjectsVisibility(bool value)
        {
            analyzedObjectsTreeView.SetItemTypeVisibility(ItemType.AnalyzedObject, value);
            analyzedSubobjectsTogglesDisabler.SetActive(!value);

            if (!measurementToolFor3DView.IsMeasured)
            {
                measurementToolFor3DView.Clear();

            }
        }

        private void SetCorrectedObjectsVisibility(bool value)
        {
            correctedObjectsTreeView.SetItemTypeVisibility(ItemType.AnalyzedObject, value);

            if (!measurementToolFor3DView.IsMeasured)
            {
                measurementToolFor3DView.Clear();

            }
        }

        private void SetAnalyzedMeshesVisibility(bool value)
        {
            analyzedObjectsTreeView.SetItemTypeVisibility(ItemType.Mesh, value);

            if (!measurementToolFor3DView.IsMeasured)
            {
                measurementToolFor3DView.Clear();

            }
        }

        private void SetCorrectedMeshesVisibility(bool value)
        {
            correctedObjectsTreeView.SetItemTypeVisibility(ItemType.Mesh, value);

            if (!measurementToolFor3DView.IsMeasured)
            {
                measurementToolFor3DView.Clear();

            }
        }

        /// <summary>
        /// Group items and single items are both switched, so parent rows and their children change
        /// together.
        /// </summary>
        private void SetAnalyzedAxesVisibility(bool value)
        {
            analyzedObjectsTreeView.SetItemTypeVisibility(ItemType.AxesParent, value);
            analyzedObjectsTreeView.SetItemTypeVisibility(ItemType.Axis, value);
        }

        private void SetContoursVisibility(bool value)
        {
            analyzedObjectsTreeView.SetItemTypeVisibility(ItemType.Contour, value);
        }

        private void SetLandmarksVisibility(bool value)
        {

            analyzedObjectsTreeView.SetItemTypeVisibility(ItemType.LandmarksParent, value);
            analyzedObjectsTreeView.SetItemTypeVisibility(ItemType.Landmark, value);
        }

        private void SetMeasurementPointsVisibility(bool value)
        {
            analyzedObjectsTreeView.SetItemTypeVisibility(ItemType.MeasurementPtsParent, value);
            analyzedObjectsTreeView.SetItemTypeVisibility(ItemType.MeasurementPt, value);
        }

        /// <summary>
        /// Each disabler blocks its button while active. Example: (true, true) blocks run and
        /// allows stop; (false, false) allows run and blocks stop.
        /// </summary>
        public void SetAnalyzerButtonState(bool isRunning, bool isStoppable)
        {
            runSolverButtonDisabler.SetActive(isRunning);
            stopSolverButtonDisabler.SetActive(!isStoppable);
        }

        public MeshSegmentation GetPatientSegmentation()
        {
            return patientMeshSegmentation;
        }

        /// <summary>
        /// Null until OnSolverComplete runs and again after Clear.
        /// </summary>
        public MeshSegmentation GetAnalyzedSegmentation()
        {
            return analyzedSegmentation;
        }

        /// <summary>
        /// Casts a ray from the mouse through the view camera. It succeeds only on a mesh collider
        /// with a mesh whose object carries MeshSegmentation, and then places a seed for the
        /// selected region at the hit.
        /// </summary>
        private bool RaycastMesh()
        {
            RaycastHit hitInfo;
            Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);

            if (Physics.Raycast(ray, out hitInfo))
            {
                MeshCollider hitCollider = hitInfo.collider as MeshCollider;
                if (hitCollider != null && hitCollider.sharedMesh != null)
                {
                    if (hitInfo.collider.gameObject.GetComponent<MeshSegmentation>() != null)
                    {
                        MeshRegion region = meshSegmentationControls.selectedRegion;
                        hitInfo.collider.GetComponent<MeshSegmentation>().SetMeshRegionSeed(hitInfo, region);

                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Resets controls and all seeds. If analysis is not shown, it goes back to the plain
        /// patient view; marking-dependent panels are locked again.
        /// </summary>
        public void ResetPatientMesh()
        {
            main3DViewControls.ResetControls();

            patientMeshSegmentation.ClearAllMeshRegionsAndSeeds();
            ResetSegmentationHelper();

            if (!analysisVisibilityToggle.isOn)
            {
                patientVisibilityToggle.isOn = true;
                slicePlaneVisibilityToggle.isOn = false;
                analysisVisibilityToggle.isOn = false;
            }

            segmentationPanel.Disable(true, false);
            analyzerPanel.Disable(true, false);
        }

        /// <summary>
        /// Forces the analysis view on and locks the correction toggle.
        /// </summary>
        public void DisableCorrectedMeshesUI()
        {
            analysisVisibilityToggle.isOn = true;
            correctionVisibilityToggleDisabler.SetActive(true);
        }

        /// <summary>
        /// Returns the view to its empty state: toggles off, panels collapsed and disabled,
        /// measurements cleared, patient mesh and collider emptied. Analyzed and corrected children
        /// are destroyed but their parent objects are kept, so later Set calls destroy and recreate
        /// them.
        /// </summary>
        public void Clear()
        {
            cameraController.enabled = false;

            ResetSegmentationHelper();
            analyzedSegmentation = null;

            
            overlay.SetActive(false);
            analysisVisibilityToggleDisabler.SetActive(true);
            correctionVisibilityToggleDisabler.SetActive(true);
            // Turning these toggles off raises their events, so the visibility handlers also run
            // as part of clearing.
            patientVisibilityToggle.isOn = false;
            slicePlaneVisibilityToggle.isOn = false;
            analysisVisibilityToggle.isOn = false;
            correctedVisibilityToggle.isOn = false;
            removeMetalToggle.isOn = false;

            SetAnalyzerButtonState(false, false);

            // Both panels are expanded before being disabled, so the next patient starts with them
            // open.
            if (dicomLoadingPanel != null && !dicomLoadingPanel.isExpanded)
                dicomLoadingPanel.Expand();

            if (!adjustThresholdPanel.isExpanded)
                adjustThresholdPanel.Expand();


            adjustThresholdPanel.Disable(true, false);
            markingPanel.Disable(true, false);
            segmentationPanel.Disable(true, true);
            analyzerPanel.Disable(true, false);
            displayOptionsPanel.Disable(true, false);

            manualMeasurementsPanel.SetVisible(false);

            measurementToolFor3DView.Clear();
            angleMeasurementToolFor3DView.Clear();
            // Resets the length tool and materials; both parents may be null here, which the None
            // branch checks.
            SetManualMeasurementMode(ManualMeasurementMode.None);

            patientMeshSlot.Clear();
            patientMeshSlot.GetComponent<MeshCollider>().sharedMesh = null;

            if (analyzedObjectsParent != null)
            {
                foreach (Transform child in analyzedObjectsParent.transform)
                {
                    Destroy(child.gameObject);
                }
            }
            analyzedObjects.Clear();
            analyzedObjectsTreeView.DeleteAllItems();

            if (correctedObjectsParent != null)
            {
                foreach (Transform child in correctedObjectsParent.transform)
                {
                    Destroy(child.gameObject);
                }
            }
            correctedObjects.Clear();
            correctedObjectsTreeView.DeleteAllItems();
        }


        #region IMeshSegmentationControls Implementation
        /// <summary>
        /// Exposes the current marking target to Update through the interface.
        /// </summary>
        MeshRegion IMeshSegmentationControls.selectedRegion => selectedRegion;

        public event Action<MeshRegion> ClearMeshRegion;
        /// <summary>
        /// Called from Initialize. Wires the marking buttons, click-to-select on the helper image
        /// and the laterality toggles, then creates the parent that holds every segmentation label.
        /// </summary>
        private void InitSegmentationControls()
        {
            startSegmentationButton.onClick.AddListener(() => OnStartSegmentationPressed());
            clearRegionButton.onClick.AddListener(() => OnClearRegionButtonPressed());
            ClearMeshRegion += OnMeshRegionCleared;

            segmentationMouseSelection.Initialize(segmentationHelper.GetCamera());
            segmentationMouseSelection.SelectSegmentationBone += OnBoneSelected;
            segmentationMouseSelection.enabled = false;

            // Toggle listeners ignore their argument and read isOn; OnHelperLateralityToggled only
            // acts on the toggle that was switched on.
            helperLateralityLeftToggle.onValueChanged.AddListener(call => OnHelperLateralityToggled(LeftOrRight.Left, helperLateralityLeftToggle.isOn));
            helperLateralityRightToggle.onValueChanged.AddListener(call => OnHelperLateralityToggled(LeftOrRight.Right, helperLateralityRightToggle.isOn));

            segmentationLabelParent = new GameObject("SegmentationLabels").transform;
            segmentationLabelParent.parent = this.transform;
        }

        /// <summary>
        /// Leaves measuring and shows a status message. The collider setup runs in a coroutine so
        /// that message can be drawn first.
        /// </summary>
        private void OnStartSegmentationPressed()
        {
            manualMeasurementsPanel.SetVisible(false);

            measurementToolFor3DView.Clear();
            angleMeasurementToolFor3DView.Clear();
            SetManualMeasurementMode(ManualMeasurementMode.None);

            StatusDisplay.SetStatus("Initializing marking");

            StartCoroutine(DelayedColliderInitialization());
        }

        /// <summary>
        /// Waits one frame, then shows the patient mesh, sets collider cooking options and assigns
        /// the mesh to the collider. The options have to be set before the mesh, since Unity cooks
        /// the collider when sharedMesh is assigned. Then it shows the marking controls and selects
        /// the first bone.
        /// </summary>
        private IEnumerator DelayedColliderInitialization()
        {
            //// Coroutine is used for delayed initilization to show "Initializing marking" status text
            yield return null;

            patientVisibilityToggle.isOn = true;
            analysisVisibilityToggle.isOn = false;

            patientMeshSlot.GetComponent<MeshCollider>().cookingOptions =
                MeshColliderCookingOptions.EnableMeshCleaning |
                MeshColliderCookingOptions.WeldColocatedVertices |
                MeshColliderCookingOptions.CookForFasterSimulation;
            patientMeshSlot.GetComponent<MeshCollider>().sharedMesh = patientMeshSlot.GetMesh();

            startSegmentationButton.gameObject.SetActive(false);
            guideText.gameObject.SetActive(true);

            segmentationDropdown.SetVisible(true);
            clearRegionButton.gameObject.SetActive(true);

            segmentationHelperImage.SetActive(true);
            helperLateralityToggles.SetActive(true);

            analyzerPanel.Expand();

            panelManager.AutoMinimizePanels(analyzerPanel);

            segmentationMouseSelection.enabled = true;

            // meshRegions[1] is always the first helper bone, so marking starts there; its name is
            // then shown in the dropdown.
            UpdateSegmentationControls(meshRegions[1]);

            segmentationDropdown.SetSelectedValue(selectedRegion.Name);

            StatusDisplay.SetStatus();
        }

        /// <summary>
        /// Same collider and control setup for automated flows, but without cooking options,
        /// without a status message and without selecting a bone.
        /// </summary>
        public void AutomatedColliderInitialization()
        {
            patientMeshSlot.GetComponent<MeshCollider>().sharedMesh = patientMeshSlot.GetMesh();

            startSegmentationButton.gameObject.SetActive(false);
            guideText.gameObject.SetActive(true);

            segmentationDropdown.SetVisible(true);
            clearRegionButton.gameObject.SetActive(true);

            segmentationHelperImage.SetActive(true);
            helperLateralityToggles.SetActive(true);

            panelManager.AutoMinimizePanels();

            segmentationMouseSelection.enabled = true;
        }

        /// <summary>
        /// Places a label above a new seed. It averages the three vertex normals of the hit
        /// triangle, whose vertex indices sit at triangles[3t], [3t+1] and [3t+2], then offsets the
        /// hit point 2.5 units along that normal and attaches the label to the region.
        /// </summary>
        private void CreateSegmentationLabel(int triangleIndex, Vector3 point, MeshRegion region)
        {
            Mesh mesh = patientMeshSlot.GetMesh();

            Vector3 vertex1Normal = mesh.normals[mesh.triangles[triangleIndex * 3]];
            Vector3 vertex2Normal = mesh.normals[mesh.triangles[(triangleIndex * 3) + 1]];
            Vector3 vertex3Normal = mesh.normals[mesh.triangles[(triangleIndex * 3) + 2]];
            Vector3 normal = ((vertex1Normal + vertex2Normal + vertex3Normal) / 3).normalized;

            Vector3 labelPosition = normal * 2.5f + point;

            SegmentationLabel label = Instantiate(segmentationLabelPrefab, segmentationLabelParent);
            label.Create(labelPosition, main3DViewCamera, region.Abbreviation);
            region.SetLabel(label);
        }

        /// <summary>
        /// Clears the marking selection before segmenting, so no click during segmentation adds a
        /// seed.
        /// </summary>
        private void OnDoSegmentationPressed()
        {
            ResetSegmentationControls();
            DoSegmentation?.Invoke();
        }

        /// <summary>
        /// Clears the selected region through the ClearMeshRegion event, greys its icon, and locks
        /// the segmentation and analyzer panels if no bone seeds remain.
        /// </summary>
        private void OnClearRegionButtonPressed()
        {
            if (selectedRegion != null)
            {
                ClearMeshRegion?.Invoke(selectedRegion);

                UpdateSegmentationStatusIcon(selectedRegion);

                if (!IsAnyRegionSeedSet())
                {
                    segmentationPanel.Disable(true, false);
                    analyzerPanel.Disable(true, false);
                }

                SetSegmentationGuideText();
            }
        }

        /// <summary>
        /// After a seed is placed: update the icon and guide text. For bones only, also unlock the
        /// panels and move to the next bone; placing an Other seed neither unlocks nor advances.
        /// </summary>
        private void OnMeshRegionSet()
        {
            UpdateSegmentationStatusIcon(selectedRegion);

            SetSegmentationGuideText();

            if (selectedRegion.Index != otherRegionIndex)
            {
                if (IsAnyRegionSeedSet())
                {
                    segmentationPanel.Enable(false);
                    analyzerPanel.Enable();

                    panelManager.AutoMinimizePanels(analyzerPanel);
                }

                if (advanceSegmentationAutomatically)
                {
                    AdvanceSegmentation();
                }
            }
        }

        private void OnMeshRegionCleared(MeshRegion region)
        {
            patientMeshSegmentation.OnClearMeshRegion(region);
        }

        /// <summary>
        /// Clicking the selected bone again deselects it and clears the dropdown; an unknown name
        /// also selects nothing, since GetMeshRegion returns null.
        /// </summary>
        private void OnBoneSelected(string name)
        {
            MeshRegion newRegion = GetMeshRegion(name);

            if (ReferenceEquals(newRegion, selectedRegion))
            {
                newRegion = null;
                name = String.Empty;
            }

            UpdateSegmentationControls(newRegion);
            segmentationDropdown.SetSelectedValue(name);
        }

        /// <summary>
        /// Same toggle rule as OnBoneSelected, by comparing names: picking the selected entry again
        /// deselects it.
        /// </summary>
        private void OnSegmentationValueSelected(CustomDropdown.Value selectedValue)
        {
            MeshRegion newRegion;
            if (selectedRegion != null)
            {
                newRegion = selectedValue.name.Equals(selectedRegion.Name) ? null : GetMeshRegion(selectedValue.name);
            }
            else
            {
                newRegion = GetMeshRegion(selectedValue.name);
            }
            UpdateSegmentationControls(newRegion);
        }

        /// <summary>
        /// Applies region results to the patient segmentation. Automatic advancing is turned off,
        /// and every seeded region, Other included, is marked as segmented.
        /// </summary>
        public void OnSegmentationComplete(int[] regions, bool showResults)
        {
            patientMeshSegmentation.SetSegmentedRegions(regions, showResults);
            advanceSegmentationAutomatically = false;

            for (int i = 1; i < meshRegions.Length; i++)
            {
                if (meshRegions[i].IsSeedSet)
                {
                    meshRegions[i].SetSegmented();
                }
            }
        }

        /// <summary>
        /// Refreshes all icons after seeds were set from outside, then unlocks or locks the panels
        /// depending on whether any bone has a seed.
        /// </summary>
        public void OnMeshRegionSeedsSet()
        {
            for (int i = 1; i < meshRegions.Length; i++)
            {
                UpdateSegmentationStatusIcon(meshRegions[i]);
            }

            if (IsAnyRegionSeedSet())
            {
                segmentationPanel.Enable(false);
                analyzerPanel.Enable();
                panelManager.AutoMinimizePanels(analyzerPanel);
            }
            else
            {
                segmentationPanel.Disable(true, false);
                analyzerPanel.Disable(true, false);
            }
        }

        public void ResetSegmentationControls()
        {
            if (selectedRegion != null)
            {
                UpdateSegmentationControls(null);
                segmentationDropdown.SetSelectedValue(string.Empty);
            }
        }

        /// <summary>
        /// Switches the marking target and recolors the helper. For OrthoAnkle, leaving a region
        /// with Index 20 or 21 first makes the other bones opaque again, undoing the transparency
        /// UpdateSegmentationHelper applied when that region was chosen.
        /// </summary>
        private void UpdateSegmentationControls(MeshRegion region)
        {
            if (ProductManager.productName == ProductName.OrthoAnkle)
            {
                if (selectedRegion != null)
                {
                    if (selectedRegion.Index == 20 || selectedRegion.Index == 21)
                    {
                        for (int i = 1; i < meshRegions.Length - 1; i++)
                        {
                            if (meshRegions[i].Index != 20 && meshRegions[i].Index != 21)
                            {
                                segmentationHelper.SetMeshTransparency(false, meshRegions[i]);
                            }
                        }
                    }
                }
            }

            selectedRegion = region;

            UpdateSegmentationHelper();

            SetSegmentationGuideText();
        }

        /// <summary>
        /// Recolors the helper bones. With Other selected, every bone gets the Other color. With a
        /// bone selected, seeded bones are dimmed, unseeded ones get the default color and the
        /// selected bone gets its own color. With nothing selected, seeded bones show their color
        /// and the rest the default.
        /// </summary>
        private void UpdateSegmentationHelper()
        {
            if (selectedRegion != null)
            {
                if (selectedRegion.Index == otherRegionIndex)
                {
                    for (int i = 1; i < meshRegions.Length - 1; i++)
                    {
                        segmentationHelper.ColorMesh(i, meshRegions.Last().Color);
                    }
                }
                else
                {
                    if (ProductManager.productName == ProductName.OrthoAnkle)
                    {
                        if (selectedRegion.Index == 20 || selectedRegion.Index == 21)
                        {
                            for (int i = 1; i < meshRegions.Length - 1; i++)
                            {
                                if (meshRegions[i].Index != 20 && meshRegions[i].Index != 21)
                                {
                                    segmentationHelper.SetMeshTransparency(true, meshRegions[i]);
                                }
                            }
                        }
                    }

                    for (int i = 1; i < meshRegions.Length - 1; i++)
                    {
                        Color32 color;
                        if (meshRegions[i].IsSeedSet)
                        {
                            color = meshRegions[i].Color;
                            // Dimming divides each channel by 3 and sets alpha to 100: (240, 120,
                            // 60) becomes (80, 40, 20, 100).
                            color.r = (byte)(color.r / 3);
                            color.g = (byte)(color.g / 3);
                            color.b = (byte)(color.b / 3);
                            color.a = otherRegionIndex;
                        }
                        else
                        {
                            color = defaultColor;
                        }
                        segmentationHelper.ColorMesh(i, color);
                    }

                    // Helper mesh index and region Index are the same number, so the selected bone
                    // is painted last and over its dimmed color.
                    segmentationHelper.ColorMesh(selectedRegion.Index, selectedRegion.Color);
                }
            }
            else
            {
                for (int i = 1; i < meshRegions.Length - 1; i++)
                {
                    if (meshRegions[i].IsSeedSet)
                    {
                        segmentationHelper.ColorMesh(i, meshRegions[i].Color);
                    }
                    else
                    {
                        segmentationHelper.ColorMesh(i, defaultColor);
                    }
                }
            }
        }

        private void UpdateSegmentationStatusIcon(MeshRegion region)
        {
            if (region.IsSeedSet)
            {
                region.SegmentationButton.SetStatusIconColor(region.Color);
            }
            else
            {
                // Regions without a seed show a light grey icon.
                region.SegmentationButton.SetStatusIconColor(new Color32(200, 200, 200, 255));
            }
        }

        /// <summary>
        /// Picks the next bone to mark. When all bones have seeds, auto-advance stops and nothing
        /// is selected. The last bone (Index Length-2) advances to nothing; any other moves to
        /// meshRegions[Index+1], which relies on bone Index matching its slot. Example with 3
        /// bones: after bone 2 comes bone 3, after bone 3 nothing.
        /// </summary>
        public void AdvanceSegmentation()
        {
            MeshRegion nextRegion;
            if (AreAllRegionSeedsSet())
            {
                advanceSegmentationAutomatically = false;
                nextRegion = null;
            }
            else
            {
                if (selectedRegion.Index == (meshRegions.Length - 2))
                {
                    nextRegion = null;
                }
                else
                {
                    nextRegion = meshRegions[selectedRegion.Index + 1];
                }
            }

            if (nextRegion == null)
            {
                segmentationDropdown.SetSelectedValue(string.Empty);
            }
            else
            {
                segmentationDropdown.SetSelectedValue(nextRegion.Name);
            }

            UpdateSegmentationControls(nextRegion);
        }

        private void SetSegmentationGuideText()
        {
            if (selectedRegion != null)
            {
                if (selectedRegion.Index == otherRegionIndex)
                {
                    guideText.text = "MARK OTHER AREAS (e.g. CASTS)";
                }
                else
                {
                    // Counts seeded bones only, skipping slot 0 and Other. With 3 bones and 2
                    // seeded while marking one named Tibia, the text reads "MARK TIBIA (2/3)".
                    guideText.text = $"MARK {selectedRegion.Name.ToUpper()} ({meshRegions.Take(meshRegions.Length - 1).Skip(1).Count(x => x.IsSeedSet)}/{meshRegions.Length - 2})";
                }
            }
            else
            {
                if (AreAllRegionSeedsSet())
                {
                    guideText.text = $"ALL BONES MARKED";

                }
                else
                {
                    guideText.text = $"{meshRegions.Take(meshRegions.Length - 1).Skip(1).Count(x => x.IsSeedSet)}" +
                    $" OF {meshRegions.Length - 2} BONES MARKED";
                }
            }
        }

        /// <summary>
        /// Searches all regions except null slot 0, Other included, by exact name, and returns null
        /// if none matches, such as for an empty string.
        /// </summary>
        private MeshRegion GetMeshRegion(string name)
        {
            foreach (MeshRegion meshRegion in meshRegions.Skip(1))
            {
                if (meshRegion.Name.Equals(name))
                {
                    return meshRegion;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets the toggle for the chosen side on first, so its listener mirrors the helper before
        /// the other toggle is turned off.
        /// </summary>
        public void InitializeHelperLaterality(LeftOrRight laterality)
        {
            if (laterality == LeftOrRight.Right)
            {
                helperLateralityRightToggle.isOn = true;
                helperLateralityLeftToggle.isOn = false;
            }
            else
            {
                helperLateralityLeftToggle.isOn = true;
                helperLateralityRightToggle.isOn = false;
            }

        }

        /// <summary>
        /// Right keeps the helper at normal scale; left mirrors it with an x scale of -1. The
        /// chosen label is drawn fully opaque, the other at alpha 128.
        /// </summary>
        private void SetHelperLaterality(LeftOrRight laterality)
        {
            if (laterality == LeftOrRight.Right)
            {
                segmentationHelper.transform.localScale = new Vector3(1, 1, 1);
                helperLateralityRightToggle.GetComponentInChildren<TMP.TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
                helperLateralityLeftToggle.GetComponentInChildren<TMP.TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
            }
            else
            {
                segmentationHelper.transform.localScale = new Vector3(-1, 1, 1);
                helperLateralityLeftToggle.GetComponentInChildren<TMP.TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
                helperLateralityRightToggle.GetComponentInChildren<TMP.TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
            }
        }

        private void OnHelperLateralityToggled(LeftOrRight toggleLaterality, bool toggledOn)
        {
            if (toggledOn)
            {
                SetHelperLaterality(toggleLaterality);
            }
        }

        /// <summary>
        /// Besides returning whether any bone has a seed, every call raises SeedSet with that
        /// result, so checks made here also notify listeners.
        /// </summary>
        private bool IsAnyRegionSeedSet()
        {
            for (int i = 1; i < meshRegions.Length - 1; i++)
            {
                if (meshRegions[i].IsSeedSet)
                {
                    SeedSet?.Invoke(true);
                    return true;
                }
            }

            SeedSet?.Invoke(false);
            return false;
        }

        /// <summary>
        /// Checks bones only; with no bones in the table it returns true.
        /// </summary>
        private bool AreAllRegionSeedsSet()
        {
            for (int i = 1; i < meshRegions.Length - 1; i++)
            {
                if (meshRegions[i].IsSeedSet == false)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Hides the marking controls, resets every region (the null slot 0 is skipped), turns
        /// auto-advance back on, selects nothing and greys all icons, Other included.
        /// </summary>
        private void ResetSegmentationHelper()
        {
            segmentationDropdown.SetVisible(false);
            clearRegionButton.gameObject.SetActive(false);
            guideText.gameObject.SetActive(false);
            segmentationMouseSelection.enabled = false;
            startSegmentationButton.gameObject.SetActive(true);
            segmentationHelperImage.SetActive(false);
            helperLateralityToggles.SetActive(false);

            foreach (MeshRegion region in meshRegions)
            {
                region?.Reset();
            }

            advanceSegmentationAutomatically = true;
            UpdateSegmentationControls(null);
            segmentationDropdown.SetSelectedValue(string.Empty);
            for (int i = 1; i < meshRegions.Length; i++)
            {
                UpdateSegmentationStatusIcon(meshRegions[i]);
            }
        }

        #endregion
    }
}
