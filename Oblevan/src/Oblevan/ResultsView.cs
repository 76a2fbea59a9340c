/*
 * Drives a results screen with two panels: a measurements panel that lists analysis values in
 * tables next to a 3D mesh view and a 2D X-ray-style projection, and a projections panel that
 * shows preset or free-orbit projections beside a small orientator 3D view. Initialize must run
 * before anything else, because it fetches the paired camera and control components, creates the
 * RoentgenController and wires every slider, toggle and panel callback. After that, callers feed
 * in bounds, HU ranges, meshes with axes and points, analyses and projection presets, and clicking
 * a row or picking a preset re-aims the projection. One RoentgenController and its pair of high
 * and low resolution render targets are shared by both panels and rebuilt for whichever viewport
 * is active. Update handles viewport resizes, orbiting in the orientator view, and swapping a
 * quick low-resolution preview for a full redraw.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Oblevan.Textures;
using UI.Tables;
using Oblevan.UI;
using UI;


namespace Oblevan
{

    [RequireComponent(typeof(ResultsViewControls))]
    public class ResultsView : MonoBehaviour, ITabView
    {
        [Header("Menu Panels")]
        [SerializeField]
        private PanelBox measurementsPanel, projectionsPanel;
        private PanelManager panelManager;

        [Header("Viewports")]
        [SerializeField]
        private GameObject measurementsViewport;
        [SerializeField]
        private GameObject projectionsViewport;

        [Header("Result Tables")]
        [SerializeField]
        private GameObject resultTablePrefab;
        [SerializeField]
        private Transform resultTablesParent;
        [SerializeField] 
        private TMP_FontAsset fontHeader, fontTitle, fontBody;
        /// <summary>
        /// Title rows of every table, kept so that UpdateSimulatedMeasurements can show or hide
        /// their third, "Simulated" column.
        /// </summary>
        private List<TableRow> titleRows = new List<TableRow>();
        /// <summary>
        /// Whether the simulated column is currently expanded, so that the span changes in
        /// UpdateSimulatedMeasurements happen only when the state flips.
        /// </summary>
        private bool areSimulatedResultsVisible = false;
        /// <summary>
        /// Keyed by measurement entry key; each value holds the row built for that entry and the
        /// unit shorthand that is appended to its simulated value.
        /// </summary>
        private Dictionary<string, (TableRow, string)> simulatedResults = new Dictionary<string, (TableRow, string)>();
        /// <summary>
        /// Simulated values keyed like simulatedResults; UpdateSimulatedMeasurements reads it by
        /// indexer, so it must hold every shown key except those containing "Joint Minimum Gap".
        /// </summary>
        private Dictionary<string, float> simulatedMeasurements = new Dictionary<string, float>();
        /// <summary>
        /// Every table instantiated by ParseAndDisplayAnalyses; ClearResultTables destroys them.
        /// </summary>
        private List<TableLayout> resultTables = new List<TableLayout>();

        [Header("Result Table Colors")]
        [SerializeField] 
        private Color32 headerColor;
        [SerializeField] 
        private Color32 titleColor, highlightedColor, selectedColor;
        [SerializeField]
        private Color32 normalFontColor, highlightedFontColor;

        [Header("Visualizations")]
        [SerializeField]
        private RawImage visualization3D;
        [SerializeField]
        private RawImage visualization2D;
        [SerializeField]
        private GameObject visualization2DUnavailable;
        [SerializeField]
        private RawImage visualizationProjection;
        [SerializeField]
        private RawImage visualizationProjectionOrientator;
        [SerializeField]
        private RectTransform viewTarget3D;
        [SerializeField]
        private RectTransform viewTarget2D;
        [SerializeField]
        private RectTransform viewTargetProjection;
        [SerializeField]
        private RectTransform viewTargetProjectionOrientator;

        [Header("X-Ray Projection")]
        [SerializeField]
        private Toggle measurementsFullToggle;
        [SerializeField]
        private Toggle projectionsFullToggle;
        [SerializeField]
        private GameObject measurementsProjectionTypeToggles;
        [SerializeField]
        private GameObject projectionsProjectionTypeToggles;
        [SerializeField]
        private CustomDropdown projectionsDropdown;
        /// <summary>
        /// Shared by both panels; the panel handlers set its HU window and attenuation from the
        /// sliders of the panel being shown.
        /// </summary>
        private RoentgenController roentgenController;
        [SerializeField] 
        private Button saveProjectionImageButton;
        [SerializeField] 
        private RoentgenSettingsSliders measurementSliders, projectionSliders;
        /// <summary>
        /// Name of the preset chosen last in the projections dropdown, or null; picking the same
        /// name again resets to the default projection rather than re-orienting.
        /// </summary>
        private string selectedProjection;

        /// <summary>
        /// Serialized group so that each panel gets its own set of five sliders in the inspector.
        /// </summary>
        [Serializable] 
        private class RoentgenSettingsSliders 
        {
            public Slider brightness, contrast, huWindowLevel, huWindowWidth, attenuation;
        }

        [Header("Misc.")]
        [SerializeField]
        private Transform alignedTransform;
        [SerializeField]
        private Transform alignedTransformOrientator;
        [SerializeField]
        private Material analyzedMeshMaterial;
        [SerializeField]
        private Material displayMaterial;
        [SerializeField]
        private Material metalMaterial;
        [SerializeField]
        private Material roentgenMaterial;
        private Material _analyzedMeshMaterial;
        private ResultsViewControls resultsViewControls;
        private ResultsViewControls resultsViewControlsProjection;
        private CameraController cameraController;
        private CameraController cameraControllerOrientator;
        /// <summary>
        /// Row currently selected in a result table, or null; the hover handlers leave it alone so
        /// its selected color stays.
        /// </summary>
        private TableRow selectedRow = null;
        private Transform analyzedMeshesParent;
        private Transform analyzedAxesParent;
        private Transform analyzedPointsParent;
        /// <summary>
        /// Display slots keyed by mesh, axis and point name; Add throws on a duplicate name, so
        /// names within each array passed to SetAnalyzedMeshesAndAxes must be unique.
        /// </summary>
        private Dictionary<string, MeshDisplaySlot> analyzedMeshes = new Dictionary<string, MeshDisplaySlot>();
        private Dictionary<string, AxisDisplaySlot> analyzedAxes = new Dictionary<string, AxisDisplaySlot>();
        private Dictionary<string, PointDisplaySlot> analyzedPoints = new Dictionary<string, PointDisplaySlot>();
        /// <summary>
        /// Every entry of every displayed section, including NaN-valued ones, keyed by entry key;
        /// rows find their measurement by the text of their first cell, which is this key.
        /// </summary>
        private Dictionary<string, Analysis.Measurement> measurements = new Dictionary<string, Analysis.Measurement>();
        /// <summary>
        /// Preset projections keyed by name; ParseAndListProjections replaces the whole dictionary.
        /// </summary>
        private Dictionary<string, RoentgenProjection.Projection> projections = new Dictionary<string, RoentgenProjection.Projection>();
        /// <summary>
        /// Reads the Full toggle of whichever panel is selected: on gives Full, off gives
        /// Selective.
        /// </summary>
        private RoentgenType RoentgenType
        {
            get => projectionsPanel.isSelected ? (projectionsFullToggle.isOn ? RoentgenType.Full : RoentgenType.Selective)
                : (measurementsFullToggle.isOn ? RoentgenType.Full : RoentgenType.Selective);
        }
        /// <summary>
        /// Axes and points from the last SetAnalyzedMeshesAndAxes call; measurement and projection
        /// parameters name entries in these arrays.
        /// </summary>
        private Axis[] measurementAxes;
        private Point[] measurementPoints;
        /// <summary>
        /// True while a low-resolution preview is on screen; Update redraws at full resolution once
        /// scaledRoentgenTimer reaches the limit.
        /// </summary>
        private bool isRoentgenScaled;
        /// <summary>
        /// Set by ResetRoentgenProjection and handled on the next Update.
        /// </summary>
        private bool resetRoentgenProjection;
        private float scaledRoentgenTimer;
        /// <summary>
        /// Seconds without further changes before the preview is replaced by a full-resolution
        /// draw. Each change resets the timer to zero, so dragging a slider keeps the cheap preview
        /// on screen.
        /// </summary>
        private const float scaledRoentgenTimerLimit = 0.5f;

        public event Action Enabled;

        public bool isVisible => gameObject.activeInHierarchy;
        /// <summary>
        /// Calls SetActive only when the requested state differs from the current one, so OnEnable
        /// and the Enabled event do not fire on a call that changes nothing.
        /// </summary>
        public void SetVisible(bool value)
        {
            if (value && !isVisible)
            {
                gameObject.SetActive(value);
            }
            else if (!value && isVisible)
            {
                gameObject.SetActive(value);
            }
        }

        public PanelBox[] GetPanels() => new PanelBox[] { measurementsPanel, projectionsPanel };
        /// <summary>
        /// Index of this tab, stored for whoever manages the tabs; nothing in this class reads it.
        /// </summary>
        public int viewIndex { get; set; }

        /// <summary>
        /// Must be called before Start and before any setter below, since they all use the
        /// RoentgenController, the camera controllers and the copied material created here.
        /// </summary>
        public void Initialize()
        {
            // The GameObject needs at least two ResultsViewControls and two CameraController
            // components: index 0 of each drives the main 3D view around alignedTransform, and
            // index 1 drives the orientator around alignedTransformOrientator.
            resultsViewControls = GetComponents<ResultsViewControls>()[0];
            resultsViewControlsProjection = GetComponents<ResultsViewControls>()[1];
            cameraController = GetComponents<CameraController>()[0];
            cameraController.controls = resultsViewControls;
            cameraController.Initialize(alignedTransform);
            cameraControllerOrientator = GetComponents<CameraController>()[1];
            cameraControllerOrientator.controls = resultsViewControlsProjection;
            cameraControllerOrientator.Initialize(alignedTransformOrientator);

            // Only one set of controls takes input at a time, and the measurements panel is the
            // one active at start.
            resultsViewControls.enabled = true;
            resultsViewControlsProjection.enabled = false;
            // A copy of the asset, so the shader property changes here and in the panel handlers
            // leave the shared material untouched.
            _analyzedMeshMaterial = Instantiate(analyzedMeshMaterial);
            _analyzedMeshMaterial.SetFloat("_UseVertexColours", 0f);
            _analyzedMeshMaterial.SetInt("_UseTransparency", (int)TransparencyCategory.Clip);
            _analyzedMeshMaterial.SetColor("_ClipColor", Color.white);
            _analyzedMeshMaterial.SetFloat("_ClipAlpha", 1f);

            // Each RawImage gets its own material copy, so the brightness and contrast sliders of
            // one panel do not change the other panel's image.
            visualization2D.material = Instantiate(roentgenMaterial);
            visualizationProjection.material = Instantiate(roentgenMaterial);

            // Sets the range before the value, so that the value is clamped against the new range
            // and not the old one.
            void SetupSlider(Slider slider, float currentValue, float min, float max, bool wholeNumbers) 
            {
                slider.wholeNumbers = wholeNumbers;
                slider.minValue = min;
                slider.maxValue = max;
                slider.value = currentValue;
            };

            // The HU window sliders are not set up here; SetProjectionControlsBounds gives them
            // their ranges and start values later.
            SetupSlider(measurementSliders.contrast, 0f, -1f, 1f, false);
            SetupSlider(measurementSliders.brightness, 0f, -1f, 1f, false);
            SetupSlider(measurementSliders.attenuation, 0.001f, 0.0005f, 0.005f, false);
            SetupSlider(projectionSliders.contrast, 0f, -1f, 1f, false);
            SetupSlider(projectionSliders.brightness, 0f, -1f, 1f, false);
            SetupSlider(projectionSliders.attenuation, 0.001f, 0.0005f, 0.005f, false);

            // HU window and attenuation changes need the projection to be drawn again, so they go
            // through OnRoentgenSettingsChanged and get the low-resolution preview first.
            // Brightness and contrast only set a material float and need no redraw.
            measurementSliders.huWindowLevel.onValueChanged.AddListener((float value) =>
            {
                roentgenController.SetHuWindowCenterAndWidth(measurementSliders.huWindowLevel.value, measurementSliders.huWindowWidth.value);
                OnRoentgenSettingsChanged();
            });
            measurementSliders.huWindowWidth.onValueChanged.AddListener((float value) =>
            {
                roentgenController.SetHuWindowCenterAndWidth(measurementSliders.huWindowLevel.value, measurementSliders.huWindowWidth.value);
                OnRoentgenSettingsChanged();
            });
            measurementSliders.attenuation.onValueChanged.AddListener((float value) =>
            {
                roentgenController.roentgenAttenuation = measurementSliders.attenuation.value;
                OnRoentgenSettingsChanged();
            });
            measurementSliders.brightness.onValueChanged.AddListener((float value) =>
            {
                visualization2D.material.SetFloat("_Brightness", measurementSliders.brightness.value);
            });
            measurementSliders.contrast.onValueChanged.AddListener((float value) =>
            {
                visualization2D.material.SetFloat("_Contrast", measurementSliders.contrast.value);
            });
            projectionSliders.huWindowLevel.onValueChanged.AddListener((float value) =>
            {
                roentgenController.SetHuWindowCenterAndWidth(projectionSliders.huWindowLevel.value, projectionSliders.huWindowWidth.value);
                OnRoentgenSettingsChanged();
            });
            projectionSliders.huWindowWidth.onValueChanged.AddListener((float value) =>
            {
                roentgenController.SetHuWindowCenterAndWidth(projectionSliders.huWindowLevel.value, projectionSliders.huWindowWidth.value);
                OnRoentgenSettingsChanged();
            });
            projectionSliders.attenuation.onValueChanged.AddListener((float value) =>
            {
                roentgenController.roentgenAttenuation = projectionSliders.attenuation.value;
                OnRoentgenSettingsChanged();
            });
            projectionSliders.brightness.onValueChanged.AddListener((float value) =>
            {
                visualizationProjection.material.SetFloat("_Brightness", projectionSliders.brightness.value);
            });
            projectionSliders.contrast.onValueChanged.AddListener((float value) =>
            {
                visualizationProjection.material.SetFloat("_Contrast", projectionSliders.contrast.value);
            });

            // Both Full toggles feed the same handler, which reads RoentgenType for the selected
            // panel.
            measurementsFullToggle.onValueChanged.AddListener((bool value) =>
            {
                OnRoentgenTypeChanged();
            });
            projectionsFullToggle.onValueChanged.AddListener((bool value) =>
            {
                OnRoentgenTypeChanged();
            });
            saveProjectionImageButton.onClick.AddListener(() =>
            {
                SaveProjectionImageToFolder();
            });

            // The PanelManager receives the two panels in the order given by GetPanels.
            panelManager = new PanelManager();
            panelManager.AssignPanels(GetPanels());
            // The attenuation starts from the measurement slider, which was set to 0.001 above.
            roentgenController = new RoentgenController();
            roentgenController.roentgenAttenuation = measurementSliders.attenuation.value;
            // The first targets are sized from the projection viewport. The low-resolution size is
            // a quarter of the raw rect size: a 1000 by 600 rect gives 250 by 150, which
            // CreateRoentgenTexture rounds to 256 by 152.
            roentgenController.highResolutionTarget = CreateRoentgenTexture(viewTargetProjection.rect.size);
            if (roentgenController.highResolutionTarget.Create())
            {
                visualization2D.texture = roentgenController.highResolutionTarget;
                visualizationProjection.texture = roentgenController.highResolutionTarget;
            }
            roentgenController.highResolutionTarget.name = "RoentgenHiRes";
            // Unlike the high-resolution target, the low-resolution target is not assigned to
            // either RawImage here; it is shown only during previews.
            roentgenController.lowResolutionTarget = CreateRoentgenTexture(viewTargetProjection.rect.size / 4);
            roentgenController.lowResolutionTarget.Create();
            roentgenController.lowResolutionTarget.name = "RoentgenLowRes";
            // Showing the measurements panel loads that panel's slider settings into the shared
            // controller and rebuilds the targets without drawing. It then draws either for the
            // selected row or for the default view, so exactly one draw happens.
            measurementsPanel.OnContentToggled += (PanelBox panel) =>
            {
                panelManager.SelectPanel(panel);
                measurementsViewport.SetActive(true);
                projectionsViewport.SetActive(false);
                roentgenController.SetHuWindowCenterAndWidth(measurementSliders.huWindowLevel.value, measurementSliders.huWindowWidth.value);
                roentgenController.roentgenAttenuation = measurementSliders.attenuation.value;
                ChangeRoentgenTargetToMeasurements(redraw: false);
                // A row stays selected across panel switches, so the projection and the visible
                // axes and points are restored for it.
                if (selectedRow != null)
                {
                    measurements.TryGetValue(selectedRow.Cells[0].GetComponentInChildren<TextMeshProUGUI>().text, out Analysis.Measurement measurement);
                    OrientRoentgenToMeasurement(measurement);
                    SetAxesAndPointsVisibility(measurement);
                }
                else
                {
                    SetRoentgenToDefault();
                }
                _analyzedMeshMaterial.SetInt("_UseTransparency", (int)TransparencyCategory.Clip);
                resultsViewControls.enabled = true;
                resultsViewControlsProjection.enabled = false;
            };
            // Mirrors the measurements handler, using the projection sliders and dropdown, an
            // opaque mesh material and the orientator controls.
            projectionsPanel.OnContentToggled += (PanelBox panel) =>
            {
                panelManager.SelectPanel(panel);
                projectionsViewport.SetActive(true);
                measurementsViewport.SetActive(false);
                roentgenController.SetHuWindowCenterAndWidth(projectionSliders.huWindowLevel.value, projectionSliders.huWindowWidth.value);
                roentgenController.roentgenAttenuation = projectionSliders.attenuation.value;
                ChangeRoentgenTargetToProjections(redraw: false);
                // An index above 0 is taken as a chosen preset and looked up by its name in
                // projections; anything else draws the default view.
                if (projectionsDropdown.GetSelectedValueIndex() > 0)
                {
                    RoentgenProjection.Projection projection = projections[projectionsDropdown.GetSelectedValue().name];
                    OrientRoentgenToProjection(projection);
                }
                else
                {
                    SetRoentgenToDefault();
                }
                _analyzedMeshMaterial.SetInt("_UseTransparency", (int)TransparencyCategory.Opaque);
                resultsViewControls.enabled = false;
                resultsViewControlsProjection.enabled = true;
            };
        }

        /// <summary>
        /// Only the measurements panel starts expanded, with its viewport visible.
        /// </summary>
        public void Start()
        {
            projectionsPanel.Collapse();
            projectionsViewport.SetActive(false);
        }

        /// <summary>
        /// Unity sets Transform.hasChanged on any change and never clears it, so each block clears
        /// the flag to resize only once per change.
        /// </summary>
        public void Update()
        {
            if (viewTarget3D.hasChanged)
            {
                viewTarget3D.hasChanged = false;
                resultsViewControls.SetViewRect(viewTarget3D);
                if (cameraController._camera.targetTexture != null)
                {
                    // The 3D camera target is replaced by a copy sized to the rect, and the old
                    // one is released so that its GPU memory is freed.
                    RenderTexture viewport = Instantiate(cameraController._camera.targetTexture);
                    viewport.name = "ResizedResultsView3DRenderTexture";
                    viewport.width = (int)viewTarget3D.rect.width;
                    viewport.height = (int)viewTarget3D.rect.height;
                    cameraController._camera.targetTexture.Release();
                    cameraController._camera.targetTexture = viewport;
                    visualization3D.texture = viewport;
                }
            }
            // The 2D and projection targets are rebuilt only while their viewport is active; the
            // flag stays set while hidden, so the resize happens once the viewport is shown.
            if (viewTarget2D.hasChanged && viewTarget2D.gameObject.activeInHierarchy)
            {
                viewTarget2D.hasChanged = false;
                ChangeRoentgenTargetToMeasurements(redraw: true);
            }
            if (viewTargetProjection.hasChanged && viewTargetProjection.gameObject.activeInHierarchy)
            {
                viewTargetProjection.hasChanged = false;
                resultsViewControlsProjection.SetViewRect(viewTargetProjection);
                ChangeRoentgenTargetToProjections(redraw: true);
            }
            if (viewTargetProjectionOrientator.hasChanged)
            {
                viewTargetProjectionOrientator.hasChanged = false;
                if (cameraControllerOrientator._camera.targetTexture != null)
                {
                    RenderTexture viewport = Instantiate(cameraControllerOrientator._camera.targetTexture);
                    viewport.name = "ResizedResultsViewProjectionOrientatorRenderTexture";
                    viewport.width = (int)viewTargetProjectionOrientator.rect.width;
                    viewport.height = (int)viewTargetProjectionOrientator.rect.height;
                    cameraControllerOrientator._camera.targetTexture.Release();
                    cameraControllerOrientator._camera.targetTexture = viewport;
                    visualizationProjectionOrientator.texture = viewport;
                }
            }
            // While the user orbits the orientator camera, its yaw and pitch in degrees are turned
            // into a view direction. For example, yaw 90 and pitch 0 give x = 1, y = 0, z = 0, so
            // the view looks along Unity +X.
            if (cameraControllerOrientator.controls.action != CameraControlAction.None)
            {
                CameraTransform cameraTransform = cameraControllerOrientator.GetCameraTransform();
                float x = Mathf.Sin(cameraTransform.rotation.y * Mathf.Deg2Rad) * Mathf.Cos(cameraTransform.rotation.x * Mathf.Deg2Rad);
                float y = -Mathf.Sin(cameraTransform.rotation.x * Mathf.Deg2Rad);
                float z = Mathf.Cos(cameraTransform.rotation.y * Mathf.Deg2Rad) * Mathf.Cos(cameraTransform.rotation.x * Mathf.Deg2Rad);
                Vector3 direction = new Vector3(x, y, z);
                // An upside-down camera has its horizontal direction mirrored, so the projection
                // keeps facing the way the camera shows.
                if (cameraTransform.up == -Vector3.up)
                {
                    direction = new Vector3(-direction.x, direction.y, -direction.z);
                }
                // The direction and up vector are converted to DICOM space for the projection. The
                // zoom is baseZoom over the camera zoom: for example, base 150 at zoom 75 gives 2.
                OrientRoentgenToDirection(MathUtility.UnityToDicom(direction), MathUtility.UnityToDicom(cameraTransform.up), 
                    cameraTransform.position, cameraControllerOrientator.baseZoom / cameraTransform.zoom);
                // The dropdown shows "Custom View" and selectedProjection is cleared, so that
                // choosing any preset afterwards orients to it instead of toggling back to the
                // default view.
                projectionsDropdown.SetSelectedValue(string.Empty);
                projectionsDropdown.SetLabelText("Custom View");
                selectedProjection = null;
            }
            if (isRoentgenScaled)
            {
                scaledRoentgenTimer += Time.deltaTime;
                // The timer counts only while a preview is showing, and it runs from zero after
                // each change.
                if (scaledRoentgenTimer >= scaledRoentgenTimerLimit)
                {
                    scaledRoentgenTimer = 0f;
                    visualizationProjection.texture = roentgenController.highResolutionTarget;
                    visualization2D.texture = roentgenController.highResolutionTarget;
                    roentgenController.DrawRoentgenProjection();
                    isRoentgenScaled = false;
                }
            }
            // The deferred reset runs here inside Update, against the measurement viewport size.
            if (resetRoentgenProjection)
            {
                ChangeRoentgenTargetToMeasurements(redraw: false);
                SetRoentgenToDefault();
                resetRoentgenProjection = false;
            }
        }

        /// <summary>
        /// Releases both targets and creates new ones sized for the 2D measurement viewport. The
        /// low-resolution size is taken from the already rounded high-resolution size, for example
        /// 1008 / 4 = 252, which becomes 256.
        /// </summary>
        private void ChangeRoentgenTargetToMeasurements(bool redraw)
        {
            roentgenController.highResolutionTarget.Release();
            roentgenController.lowResolutionTarget.Release();
            roentgenController.highResolutionTarget = CreateRoentgenTexture(viewTarget2D.rect.size);
            Vector2Int lowResolutionSize = new Vector2Int(roentgenController.highResolutionTarget.width / 4, roentgenController.highResolutionTarget.height / 4);
            roentgenController.lowResolutionTarget = CreateRoentgenTexture(lowResolutionSize);
            // The RawImage is given the new target only if Create succeeds.
            if (roentgenController.highResolutionTarget.Create())
            {
                visualization2D.texture = roentgenController.highResolutionTarget;
            }
            // The unrounded rect size is passed as the on-screen size, apart from the texture
            // size, which is rounded up to a multiple of 8.
            roentgenController.actualSizeOnScreen = viewTarget2D.rect.size;
            if (redraw)
            {
                roentgenController.DrawRoentgenProjection();
            }
        }

        /// <summary>
        /// Same as the measurements version but sized for the projection viewport. Here the
        /// RawImage is switched only when both targets were created.
        /// </summary>
        private void ChangeRoentgenTargetToProjections(bool redraw)
        {
            roentgenController.highResolutionTarget.Release();
            roentgenController.lowResolutionTarget.Release();
            roentgenController.highResolutionTarget = CreateRoentgenTexture(viewTargetProjection.rect.size);
            Vector2Int lowResolutionSize = new Vector2Int(roentgenController.highResolutionTarget.width / 4, roentgenController.highResolutionTarget.height / 4);
            roentgenController.lowResolutionTarget = CreateRoentgenTexture(lowResolutionSize);
            if (roentgenController.highResolutionTarget.Create() && roentgenController.lowResolutionTarget.Create())
            {
                visualizationProjection.texture = roentgenController.highResolutionTarget;
            }
            roentgenController.actualSizeOnScreen = viewTargetProjection.rect.size;
            if (redraw)
            {
                roentgenController.DrawRoentgenProjection();
            }
        }

        /// <summary>
        /// Both dimensions are rounded up past the next multiple of 8, and an exact multiple still
        /// gains 8. For example, width 1000 gives floor(125 + 1) * 8 = 1008, and 1024 gives 1032.
        /// The format is four 32-bit float channels with random write enabled.
        /// </summary>
        private RenderTexture CreateRoentgenTexture(Vector2 size)
        {
            // Forces a canvas layout pass first, so rect sizes read by callers just before this
            // call are current.
            Canvas.ForceUpdateCanvases();
            int width = Mathf.FloorToInt(size.x / 8f + 1) * 8;
            int height = Mathf.FloorToInt(size.y / 8f + 1) * 8;
            var descriptor = new RenderTextureDescriptor()
            {
                width = width,
                height = height,
                volumeDepth = 1, 
                dimension = UnityEngine.Rendering.TextureDimension.Tex2D,
                msaaSamples = 1,
                enableRandomWrite = true,
                graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat,
            };
            return new RenderTexture(descriptor);
        }

        /// <summary>
        /// Waits one frame before the forced layout rebuild, so that it runs after objects enabled
        /// this frame have been laid out.
        /// </summary>
        public void OnEnable()
        {
            Enabled?.Invoke();
            StartCoroutine(RebuildResultTablesLayout());
        }

        /// <summary>
        /// Keeps a reference to the caller's dictionary rather than a copy; Clear later empties it.
        /// </summary>
        public void SetSimulatedMeasurements(Dictionary<string, float> simulatedMeasurements)
        {
            this.simulatedMeasurements = simulatedMeasurements;
        }

        /// <summary>
        /// When simulated values are available, every title and entry row goes from a two-column
        /// first cell to three single-width cells, and each entry's third cell is filled. When they
        /// are not, the spans are set back and the third cell hidden.
        /// </summary>
        public void UpdateSimulatedMeasurements(bool areSimulatedMeasurementsAvailable)
        {
            if (areSimulatedMeasurementsAvailable)
            {
                // Spans are changed only on a change of state, but the values below are rewritten
                // on every call.
                if (!areSimulatedResultsVisible)
                {
                    foreach (TableRow resultTitleRow in titleRows)
                    {
                        resultTitleRow.Cells[0].columnSpan = 1;
                        resultTitleRow.Cells[2].columnSpan = 1;
                        resultTitleRow.Cells[2].GetComponentInChildren<TextMeshProUGUI>().enabled = true;
                    }
                    foreach ((TableRow row, string unit) in simulatedResults.Values)
                    {
                        row.Cells[0].columnSpan = 1;
                        row.Cells[2].columnSpan = 1;
                        row.Cells[2].GetComponentInChildren<TextMeshProUGUI>().enabled = true;
                    }
                    areSimulatedResultsVisible = true;
                }
                foreach (var simulatedResult in simulatedResults)
                {
                    // Entries whose key contains this text always show "N/A" and are never looked
                    // up in simulatedMeasurements.
                    if (simulatedResult.Key.Contains("Joint Minimum Gap"))
                    {
                        simulatedResult.Value.Item1.Cells[2].GetComponentInChildren<TextMeshProUGUI>().text = "N/A";
                        continue;
                    }
                    // Formatted to two decimals followed by the stored unit shorthand; for
                    // example, 12.345 with a shorthand of "mm" shows "12.35mm". A key missing from
                    // simulatedMeasurements throws here.
                    simulatedResult.Value.Item1.Cells[2].GetComponentInChildren<TextMeshProUGUI>().text = simulatedMeasurements[simulatedResult.Key].ToString("f2") + simulatedResult.Value.Item2;
                }
            }
            else if (areSimulatedResultsVisible)
            {
                // Column span 0 on the third cell, together with span 2 on the first, hides the
                // simulated column.
                foreach (TableRow resultTitleRow in titleRows)
                {
                    resultTitleRow.Cells[0].columnSpan = 2;
                    resultTitleRow.Cells[2].columnSpan = 0;
                    resultTitleRow.Cells[2].GetComponentInChildren<TextMeshProUGUI>().enabled = false;
                }
                foreach ((TableRow row, string unit) in simulatedResults.Values)
                {
                    row.Cells[0].columnSpan = 2;
                    row.Cells[2].columnSpan = 0;
                    row.Cells[2].GetComponentInChildren<TextMeshProUGUI>().enabled = false;
                }
                areSimulatedResultsVisible = false;
            }
        }

        /// <summary>
        /// Runs as a coroutine from OnEnable, so the first yield skips one frame.
        /// </summary>
        private IEnumerator RebuildResultTablesLayout()
        {
            yield return null;
            LayoutRebuilder.ForceRebuildLayoutImmediate(resultTablesParent.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Pivots the main camera on the centre of the bounds. The 1.5 is handed to
        /// InitializeBounds, and the camera starts at angles 45 and -45 at its base zoom.
        /// </summary>
        public void SetCameraBoundsAndTransform(Bounds bounds, Quaternion rotation)
        {
            alignedTransform.position = bounds.center;
            alignedTransform.rotation = rotation;
            cameraController.InitializeBounds(bounds, 1.5f);
            cameraController.OrientCamera(Vector3.zero, new Vector2(45f, -45f), cameraController.baseZoom);
        }

        /// <summary>
        /// The orientator's base zoom grows with the largest side of the bounds: a largest side of
        /// 320 gives 75 * 320 / 160 = 150, with a maximum zoom of 225. The camera starts with no
        /// rotation.
        /// </summary>
        private void SetOrientatorCameraBoundsAndTransform(Bounds bounds, Quaternion rotation)
        {
            alignedTransformOrientator.position = bounds.center;
            alignedTransformOrientator.rotation = rotation;
            cameraControllerOrientator.InitializeBounds(bounds, 1.5f);
            cameraControllerOrientator.baseZoom = 75f * Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z) / 160f;
            cameraControllerOrientator.maxZoom = cameraControllerOrientator.baseZoom * 1.5f;
            cameraControllerOrientator.OrientCamera(Vector3.zero, Vector2.zero, cameraControllerOrientator.baseZoom);
        }

        /// <summary>
        /// Gives both panels' HU sliders a range from the data's HU limits. For example, minHU
        /// -1024 and maxHU 3071 give a level range of -1024 to 3070 and a width of at most 4095.
        /// Throws when minHU is above maxHU.
        /// </summary>
        public void SetProjectionControlsBounds(short minHU, short maxHU)
        {
            if (minHU > maxHU)
            {
                throw new ArgumentOutOfRangeException("Minimum HU value must be less than or equal to maximum HU value");
            }
            // The level maximum stops one below maxHU.
            measurementSliders.huWindowLevel.minValue = minHU;
            measurementSliders.huWindowLevel.maxValue = maxHU - 1;
            projectionSliders.huWindowLevel.minValue = minHU;
            projectionSliders.huWindowLevel.maxValue = maxHU - 1;
            measurementSliders.huWindowWidth.maxValue = maxHU - minHU;
            projectionSliders.huWindowWidth.maxValue = maxHU - minHU;

            // Slider values are clamped to the ranges set above, so a level of 800 or a width of
            // 1500 outside the data's range ends at the nearest limit. Any change fires the
            // listeners from Initialize, which set the controller's window and start a preview.
            measurementSliders.huWindowLevel.value = 800;
            projectionSliders.huWindowLevel.value = 800;
            measurementSliders.huWindowWidth.minValue = 2;
            projectionSliders.huWindowWidth.minValue = 2;
            measurementSliders.huWindowWidth.value = 1500;
            projectionSliders.huWindowWidth.value = 1500;
        }

        /// <summary>
        /// The orientator pivot is rotated by LookRotation(right, forward) in both overloads, so
        /// both build the same view.
        /// </summary>
        public void SetProjectionBounds(Vector3 min, Vector3 max)
        {
            Bounds bounds = new Bounds();
            bounds.SetMinMax(min, max);
            roentgenController.InitializeRoentgenBounds(bounds);
            SetOrientatorCameraBoundsAndTransform(bounds, Quaternion.LookRotation(Vector3.right, Vector3.forward));
        }

        public void SetProjectionBounds(Bounds bounds)
        {
            roentgenController.InitializeRoentgenBounds(bounds);
            SetOrientatorCameraBoundsAndTransform(bounds, Quaternion.LookRotation(Vector3.right, Vector3.forward));
        }

        /// <summary>
        /// A drawer that is not GPU compatible hides the 2D image, shows the unavailable
        /// placeholder and disables the projections panel.
        /// </summary>
        public void SetRoentgenProjectionDrawer(MedicalImageDrawer drawer)
        {
            roentgenController.SetDrawer(drawer);
            if (drawer.isGpuCompatible)
            {
                visualization2D.gameObject.SetActive(true);
                visualization2DUnavailable.SetActive(false);
                projectionsPanel.Enable(false);
            }
            else
            {
                visualization2D.gameObject.SetActive(false);
                visualization2DUnavailable.SetActive(true);
                projectionsPanel.Disable(true, true);
            }
        }

        /// <summary>
        /// The default view looks along DICOM-converted Unity down, with Unity up as the up vector,
        /// centred on the main pivot.
        /// </summary>
        private void SetRoentgenToDefault()
        {
            Quaternion rotation = Quaternion.LookRotation(MathUtility.UnityToDicom(-Vector3.up), MathUtility.UnityToDicom(Vector3.up));
            roentgenController.DrawRoentgenProjection(RoentgenType, alignedTransform.position, rotation, 1f, null, 1f, null, null, 2f);
            // The orientator camera is reset only while its image is active in the hierarchy.
            if (visualizationProjectionOrientator.gameObject.activeInHierarchy)
            {
                cameraControllerOrientator.OrientCamera(Vector3.zero, new Vector3(90f, -90f), cameraControllerOrientator.baseZoom);
            }
        }

        /// <summary>
        /// The projection type toggles stay hidden until this is called; Clear hides them again.
        /// </summary>
        public void EnableSelectiveProjectionType()
        {
            measurementsProjectionTypeToggles.SetActive(true);
            projectionsProjectionTypeToggles.SetActive(true);
        }

        /// <summary>
        /// Skipped while the view is inactive, so slider changes made while hidden, such as those
        /// from SetProjectionControlsBounds, start no preview.
        /// </summary>
        private void OnRoentgenSettingsChanged()
        {
            // Draws a quick low-resolution version and shows it in both images. The timer in
            // Update replaces it with a full draw after half a second with no further change.
            if (gameObject.activeInHierarchy)
            {
                roentgenController.DrawScaledRoentgenProjection();
                visualizationProjection.texture = roentgenController.lowResolutionTarget;
                visualization2D.texture = roentgenController.lowResolutionTarget;
                isRoentgenScaled = true;
                scaledRoentgenTimer = 0f;
            }
        }

        /// <summary>
        /// The controller's type is set from the selected panel's toggle before the redraw, and
        /// only while the view is active.
        /// </summary>
        private void OnRoentgenTypeChanged()
        {
            if (gameObject.activeInHierarchy)
            {
                roentgenController.roentgenType = RoentgenType;
                roentgenController.DrawRoentgenProjection();
            }
        }

        /// <summary>
        /// Only sets a flag; the reset happens in the next Update.
        /// </summary>
        public void ResetRoentgenProjection()
        {
            resetRoentgenProjection = true;
        }

        /// <summary>
        /// Rebuilds the mesh, axis and point displays from scratch, each under a new parent object
        /// under this transform. Meshes and axes must not be null, points may be. The order of
        /// parameter names used by measurements refers to names in these arrays.
        /// </summary>
        public void SetAnalyzedMeshesAndAxes(Mesh[] meshes, Axis[] axes, Point[] points = null)
        {
            measurementAxes = axes;
            measurementPoints = points;

            // Destroy is deferred to the end of the frame, so the old parents exist until then,
            // alongside the new ones.
            if (analyzedMeshesParent != null)
            {
                Destroy(analyzedMeshesParent.gameObject);
            }
            analyzedMeshesParent = new GameObject("Analyzed Meshes Slot").transform;
            analyzedMeshesParent.parent = transform;
            analyzedMeshes.Clear();
            foreach (Mesh mesh in meshes)
            {
                // Meshes whose names start with "Metal" or "Screw" get the metal material, and all
                // other meshes share the copied analysed material.
                if (mesh.name.StartsWith("Metal") || mesh.name.StartsWith("Screw"))
                {
                    analyzedMeshes.Add(mesh.name, new MeshDisplaySlot(analyzedMeshesParent, metalMaterial, mesh.name, mesh));
                    continue;
                }
                analyzedMeshes.Add(mesh.name, new MeshDisplaySlot(analyzedMeshesParent, _analyzedMeshMaterial, mesh.name, mesh));
            }
            foreach (MeshDisplaySlot analyzedMesh in analyzedMeshes.Values)
            {
                // Every mesh slot is moved to the "Helper" layer.
                analyzedMesh.SetLayer(LayerMask.NameToLayer("Helper"));
            }

            if (analyzedAxesParent != null)
            {
                Destroy(analyzedAxesParent.gameObject);
            }
            analyzedAxesParent = new GameObject("Analyzed Axes Slot").transform;
            analyzedAxesParent.parent = transform;
            analyzedAxes.Clear();
            // Axes and points flagged not visible are hidden right after creation, and later code
            // shows only those flagged visible unless a measurement needs them.
            foreach (Axis axis in axes)
            {
                analyzedAxes.Add(axis.name, AxisUtility.BuildWorldAxisDisplay(axis, analyzedAxesParent));
            }
            foreach (AxisDisplaySlot analyzedAxis in analyzedAxes.Values)
            {
                if (!analyzedAxis.axis.visible)
                {
                    analyzedAxis.SetVisible(false);
                }
            }

            if (analyzedPointsParent != null)
            {
                Destroy(analyzedPointsParent.gameObject);
            }
            analyzedPointsParent = new GameObject("Analyzed Points Slot").transform;
            analyzedPointsParent.parent = transform;
            analyzedPoints.Clear();
            // With null points no point slots exist, so measurements that name points cannot show
            // them.
            if (points != null)
            {
                foreach (Point point in points)
                {
                    analyzedPoints.Add(point.name, new PointDisplaySlot(point, analyzedPointsParent, displayMaterial));
                    // Colors the slot just added red.
                    analyzedPoints.Last().Value.color = Color.red;
                }
                foreach (PointDisplaySlot analyzedPoint in analyzedPoints.Values)
                {
                    if (!analyzedPoint.point.visible)
                    {
                        analyzedPoint.SetVisible(false);
                    }
                }
            }

            // Leaves the measurements state in place: clipped transparency and the main 3D
            // controls active.
            _analyzedMeshMaterial.SetInt("_UseTransparency", (int)TransparencyCategory.Clip);
            resultsViewControls.enabled = true;
            resultsViewControlsProjection.enabled = false;
        }

        /// <summary>
        /// Each call with at least one entry adds a further table below the earlier ones; tables
        /// are removed only by Clear. The selection is dropped on every call.
        /// </summary>
        public void ParseAndDisplayAnalyses(Analysis data)
        {
            selectedRow = null;
            if (data.numOfEntries > 0)
            {
                GameObject newResultTable = Instantiate(resultTablePrefab);
                newResultTable.name = "ResultTable";
                newResultTable.transform.SetParent(resultTablesParent);
                // Local scale is reset because SetParent keeps the world scale by default, which
                // can change the local scale under a scaled canvas.
                newResultTable.transform.localScale = new Vector3(1f, 1f, 1f);
                TableLayout tableLayout = newResultTable.GetComponent<TableLayout>();
                resultTables.Add(tableLayout);
                BuildAnalysisHeader(tableLayout, data.name);
                BuildAnalysisSections(tableLayout, data.sections);
            }
        }

        /// <summary>
        /// Replaces all presets and the dropdown entries when the data holds at least one preset,
        /// and enables the projections panel. Empty data changes nothing.
        /// </summary>
        public void ParseAndListProjections(RoentgenProjection data)
        {
            if (data.entries.Count > 0)
            {
                projections = data.entries;
                // A handler is attached to each dropdown value for selecting its preset.
                projectionsDropdown.SetValues(projections.Keys.ToList(), 1);
                foreach (CustomDropdown.Value value in projectionsDropdown.GetValues())
                {
                    value.OnValueSelected += (CustomDropdown.Value dropdownValue) =>
                    {
                        // Selecting a preset different from the current one orients to it;
                        // selecting the current one again returns to the default view.
                        if (dropdownValue.name != selectedProjection)
                        {
                            OrientRoentgenToProjection(projections[dropdownValue.name]);
                            selectedProjection = dropdownValue.name;
                        }
                        else
                        {
                            SetRoentgenToDefault();
                            selectedProjection = null;
                        }
                    };
                }
                projectionsPanel.isEnabled = true;
            }
        }

        /// <summary>
        /// The header is a single-cell row spanning all three columns, showing the analysis name
        /// upper-cased in the header font and highlighted color.
        /// </summary>
        private void BuildAnalysisHeader(TableLayout resultTable, string name)
        {
            TableRow tableRow = resultTable.AddRow(1);
            tableRow.preferredHeight = 40f;
            tableRow.transform.position = new Vector3(tableRow.transform.position.x, tableRow.transform.position.y, 0f);
            tableRow.Cells[0].overrideGlobalPadding = true;
            tableRow.Cells[0].padding = new RectOffset(10, 0, 0, 0);
            // The span covers the three columns used by title and entry rows.
            tableRow.Cells[0].columnSpan = 3;
            tableRow.dontUseTableRowBackground = true;
            tableRow.image.color = headerColor;
            foreach (TableCell tableCell in tableRow.Cells)
            {
                tableCell.dontUseTableCellBackground = true;
                tableCell.image.color = headerColor;
            }
            BuildTextObject(tableRow.Cells[0].transform, name.ToUpper(), fontHeader, TextAlignmentOptions.Left, highlightedFontColor, 14);
        }

        /// <summary>
        /// A section gets a title row and entry rows only when at least one of its entries is not
        /// NaN. All entries of such a section, NaN ones included, go into measurements, while
        /// sections with only NaN values add nothing.
        /// </summary>
        private void BuildAnalysisSections(TableLayout table, Dictionary<string, Dictionary<string, Analysis.Measurement>> sections)
        {
            foreach (KeyValuePair<string, Dictionary<string, Analysis.Measurement>> section in sections)
            {
                foreach (KeyValuePair<string, Analysis.Measurement> entry in section.Value)
                {
                    // The first non-NaN entry triggers building the whole section, and the break
                    // stops the outer scan so the section is not built twice.
                    if (!float.IsNaN(entry.Value.value))
                    {
                        BuildTitleRow(table, section.Key);
                        int entryNumber = 0;
                        // Rows are numbered only among non-NaN entries, so the alternating colors
                        // stay even when NaN entries are skipped.
                        foreach (KeyValuePair<string, Analysis.Measurement> sectionEntry in section.Value)
                        {
                            // Add throws on a key already present, so entry keys must be unique
                            // across all analyses shown since the last Clear.
                            measurements.Add(sectionEntry.Key, sectionEntry.Value);
                            if (!float.IsNaN(sectionEntry.Value.value))
                            {
                                BuildEntryRow(table, sectionEntry, ++entryNumber);
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// An empty section name gives no title row, but its entries are still built.
        /// </summary>
        private void BuildTitleRow(TableLayout resultTable, string name)
        {
            if (name != string.Empty)
            {
                // Three cells: the name, spanning two columns at first, then "Analysis" and
                // "Simulated". The "Simulated" cell starts hidden through span 0 and a disabled
                // text.
                TableRow tableRow = resultTable.AddRow(3);
                tableRow.preferredHeight = 35f;
                tableRow.transform.position = new Vector3(tableRow.transform.position.x, tableRow.transform.position.y, 0f);
                tableRow.Cells[0].overrideGlobalPadding = true;
                tableRow.Cells[0].padding = new RectOffset(10, 0, 0, 0);
                tableRow.Cells[0].columnSpan = 2;
                tableRow.dontUseTableRowBackground = true;
                tableRow.image.color = titleColor;
                foreach (TableCell tableCell in tableRow.Cells)
                {
                    tableCell.dontUseTableCellBackground = true;
                    tableCell.image.color = titleColor;
                }
                BuildTextObject(tableRow.Cells[0].transform, name, fontTitle, TextAlignmentOptions.Left);
                BuildTextObject(tableRow.Cells[1].transform, "Analysis", fontTitle, TextAlignmentOptions.Center);
                BuildTextObject(tableRow.Cells[2].transform, "Simulated", fontTitle, TextAlignmentOptions.Center);
                tableRow.Cells[2].columnSpan = 0;
                tableRow.Cells[2].GetComponentInChildren<TextMeshProUGUI>().enabled = false;
                titleRows.Add(tableRow);
            }
        }

        /// <summary>
        /// Builds one data row: the key in cell 0, the value with unit shorthand in cell 1, and an
        /// empty, hidden simulated cell 2. It also adds hover and click triggers and registers the
        /// row in simulatedResults.
        /// </summary>
        private void BuildEntryRow(TableLayout resultTable, KeyValuePair<string, Analysis.Measurement> entry, int entryNumber)
        {
            // Uses the table's default cell count; the code below indexes cells 0 to 2, so there
            // must be at least three.
            TableRow row = resultTable.AddRow();
            row.name = entry.Key;
            row.preferredHeight = 35f;
            row.transform.position = new Vector3(row.transform.position.x, row.transform.position.y, 0f);
            row.Cells[0].overrideGlobalPadding = true;
            row.Cells[0].padding = new RectOffset(10, 0, 0, 0);
            row.Cells[0].columnSpan = 2;
            // entryNumber starts at 1, so odd rows, the first included, get the alternate
            // background and even rows the normal one. The color is stored in originalColor for
            // SetRowColors to restore.
            if (entryNumber % 2 == 0)
            {
                row.originalColor = resultTable.CellBackgroundColor;
                foreach (TableCell tableCell in row.Cells)
                {
                    tableCell.dontUseTableCellBackground = true;
                    tableCell.image.color = resultTable.CellBackgroundColor;
                }
            }
            else
            {
                row.originalColor = resultTable.CellBackgroundColorAlternate;
                foreach (TableCell tableCell in row.Cells)
                {
                    tableCell.dontUseTableCellBackground = true;
                    tableCell.image.color = resultTable.CellBackgroundColorAlternate;
                }
            }
            // The pointer callbacks capture this row, so each handler receives the row it was
            // built for.
            EventTrigger.Entry entryOnPointerEnter = new EventTrigger.Entry();
            entryOnPointerEnter.eventID = EventTriggerType.PointerEnter;
            entryOnPointerEnter.callback.AddListener((BaseEventData eventData) =>
            {
                OnPointerEnterEntryRow(row);
            });
            EventTrigger.Entry entryOnPointerExit = new EventTrigger.Entry();
            entryOnPointerExit.eventID = EventTriggerType.PointerExit;
            entryOnPointerExit.callback.AddListener((BaseEventData eventData) =>
            {
                OnPointerExitEntryRow(row);
            });
            EventTrigger.Entry entryOnPointerClick = new EventTrigger.Entry();
            entryOnPointerClick.eventID = EventTriggerType.PointerClick;
            entryOnPointerClick.callback.AddListener((BaseEventData eventData) =>
            {
                OnPointerClickEntryRow(row);
            });
            EventTrigger eventTrigger = row.gameObject.AddComponent<EventTrigger>();
            eventTrigger.triggers.Add(entryOnPointerEnter);
            eventTrigger.triggers.Add(entryOnPointerExit);
            eventTrigger.triggers.Add(entryOnPointerClick);

            BuildTextObject(row.Cells[0].transform, entry.Key);
            // The value is shown with two decimals; for example, 3.14159 appears as "3.14"
            // followed by the unit shorthand.
            BuildTextObject(row.Cells[1].transform, entry.Value.value.ToString("f2") + UnitHelper.GetShorthand(entry.Value.unit), alignment: TextAlignmentOptions.Center);
            BuildTextObject(row.Cells[2].transform, string.Empty, alignment: TextAlignmentOptions.Center);
            row.Cells[2].columnSpan = 0;
            row.Cells[2].GetComponentInChildren<TextMeshProUGUI>().enabled = false;
            // Add throws if the key is already present, the same rule as for measurements.
            simulatedResults.Add(entry.Key, (row, UnitHelper.GetShorthand(entry.Value.unit)));
        }

        /// <summary>
        /// Null font and color arguments fall back to fontBody and normalFontColor. Each call adds
        /// a new "Text" child under the parent.
        /// </summary>
        private void BuildTextObject(Transform parent, string text, TMP_FontAsset font = null, TextAlignmentOptions alignment = TextAlignmentOptions.Left, Color32? color = default, int fontSize = 14)
        {
            GameObject textObject = new GameObject("Text");
            textObject.transform.SetParent(parent);
            textObject.transform.position = new Vector3(textObject.transform.position.x, textObject.transform.position.y, 0f);
            TextMeshProUGUI textComponent = textObject.AddComponent<TextMeshProUGUI>();
            textComponent.text = text;
            textComponent.color = color ?? normalFontColor;
            textComponent.font = font ?? fontBody;
            textComponent.fontSize = fontSize;
            textComponent.alignment = alignment;
            textComponent.rectTransform.localScale = new Vector3(1f, 1f, 1f);
        }

        /// <summary>
        /// Hover colors apply only to rows that are not selected.
        /// </summary>
        private void OnPointerEnterEntryRow(TableRow row)
        {
            if (row != selectedRow)
            {
                SetRowColors(row, TableRowState.Highlighted);
            }
        }

        private void OnPointerExitEntryRow(TableRow row)
        {
            if (row != selectedRow)
            {
                SetRowColors(row, TableRowState.Normal);
            }
        }

        /// <summary>
        /// Clicking the selected row deselects it: it shows as highlighted because the pointer is
        /// over it, the default projection is drawn and axes flagged visible are shown again.
        /// Clicking another row moves the selection, restores the previous row's normal color and
        /// aims the projection at the new row's measurement.
        /// </summary>
        private void OnPointerClickEntryRow(TableRow row)
        {
            if (row == selectedRow)
            {
                foreach (TableCell tableCell in row.Cells)
                {
                    SetRowColors(row, TableRowState.Highlighted);
                }
                selectedRow = null;
                SetRoentgenToDefault();
                foreach (AxisDisplaySlot analyzedAxis in analyzedAxes.Values)
                {
                    if (analyzedAxis.axis.visible)
                    {
                        analyzedAxis.SetVisible(true);
                    }
                }
            }
            else
            {
                if (selectedRow != null)
                {
                    SetRowColors(selectedRow, TableRowState.Normal);
                }
                SetRowColors(row, TableRowState.Selected);
                // Looks up the measurement by the text of the row's first cell, which
                // BuildEntryRow set to the entry key.
                measurements.TryGetValue(row.Cells[0].GetComponentInChildren<TextMeshProUGUI>().text, out Analysis.Measurement measurement);
                OrientRoentgenToMeasurement(measurement);
                SetAxesAndPointsVisibility(measurement);
                selectedRow = row;
            }
        }

        /// <summary>
        /// Hides every axis and point, then shows only those named by the measurement's parameters.
        /// Dictionary indexing throws if a named axis or point does not exist.
        /// </summary>
        private void SetAxesAndPointsVisibility(Analysis.Measurement measurement)
        {
            foreach (AxisDisplaySlot analyzedAxis in analyzedAxes.Values)
            {
                analyzedAxis.SetVisible(false);
            }
            foreach (PointDisplaySlot analyzedPoint in analyzedPoints.Values)
            {
                analyzedPoint.SetVisible(false);
            }
            switch (measurement.type)
            {
                case MeasurementType.None:
                    break;
                // Angle: parameters 0 and 1 name the two axes whose angle is measured.
                case MeasurementType.Angle:
                    analyzedAxes[measurement.parameters[0]].SetVisible(true);
                    analyzedAxes[measurement.parameters[1]].SetVisible(true);
                    break;
                // DirectedDistance: parameters 0 and 1 name points, and parameter 4 names an axis
                // that is shown only for one ProductManager product setting.
                case MeasurementType.DirectedDistance:
                    analyzedPoints[measurement.parameters[0]].SetVisible(true);
                    analyzedPoints[measurement.parameters[1]].SetVisible(true);
                    if (ProductManager.productName == ProductName.OrthoWrist)
                    {
                        analyzedAxes[measurement.parameters[4]].SetVisible(true);
                    }
                    break;
                // RelativeDistance: parameters 0, 1 and 2 name the three points.
                case MeasurementType.RelativeDistance:
                    analyzedPoints[measurement.parameters[0]].SetVisible(true);
                    analyzedPoints[measurement.parameters[1]].SetVisible(true);
                    analyzedPoints[measurement.parameters[2]].SetVisible(true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Resolves the measurement's parameter names into axes and points from the arrays passed
        /// to SetAnalyzedMeshesAndAxes and draws the matching projection. Array.Find gives null for
        /// a name not found.
        /// </summary>
        private void OrientRoentgenToMeasurement(Analysis.Measurement measurement)
        {
            switch (measurement.type)
            {
                case MeasurementType.None:
                    break;
                // Angle reads five parameter names; OrientRoentgenToAxes uses the first four, with
                // 0 and 1 for the centre and overlay, 2 as up and 3 as forward.
                case MeasurementType.Angle:
                    Axis[] axes = new Axis[5];
                    for (int i = 0; i < axes.Length; i++)
                    {
                        axes[i] = Array.Find(measurementAxes, x => x.name.Equals(measurement.parameters[i]));
                    }
                    OrientRoentgenToAxes(axes);
                    break;
                // DirectedDistance parameters: 0 and 1 are points, 2 is the up axis, 3 the forward
                // axis and 4 the measured axis.
                case MeasurementType.DirectedDistance:
                    Point firstPoint = Array.Find(measurementPoints, x => x.name.Equals(measurement.parameters[0]));
                    Point secondPoint = Array.Find(measurementPoints, x => x.name.Equals(measurement.parameters[1]));
                    Axis upAxis = Array.Find(measurementAxes, x => x.name.Equals(measurement.parameters[2]));
                    Axis forwardAxis = Array.Find(measurementAxes, x => x.name.Equals(measurement.parameters[3]));
                    Axis parameterAxis = Array.Find(measurementAxes, x => x.name.Equals(measurement.parameters[4]));
                    OrientRoentgenToPoints(firstPoint, secondPoint, upAxis, forwardAxis, parameterAxis);
                    break;
                // RelativeDistance parameters: 0 to 2 are points, 3 is the up axis and 4 the
                // forward axis.
                case MeasurementType.RelativeDistance:
                    Point relativeFirstPoint = Array.Find(measurementPoints, x => x.name.Equals(measurement.parameters[0]));
                    Point relativeSecondPoint = Array.Find(measurementPoints, x => x.name.Equals(measurement.parameters[1]));
                    Point thirdPoint = Array.Find(measurementPoints, x => x.name.Equals(measurement.parameters[2]));
                    Axis relativeUpAxis = Array.Find(measurementAxes, x => x.name.Equals(measurement.parameters[3]));
                    Axis relativeForwardAxis = Array.Find(measurementAxes, x => x.name.Equals(measurement.parameters[4]));
                    OrientRoentgenToPoints(relativeFirstPoint, relativeSecondPoint, relativeUpAxis, relativeForwardAxis, thirdPoint: thirdPoint);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Centres the view between the midpoints of the two measured axes and looks along axes[3]
        /// with axes[2] as up. Both measured axes are drawn, together with one arc between them.
        /// </summary>
        private void OrientRoentgenToAxes(Axis[] axes)
        {
            Vector3 center = GetProjectionCenter(axes[0], axes[1]);
            Quaternion rotation = Quaternion.LookRotation(axes[3].vector, axes[2].vector);
            roentgenController.DrawRoentgenProjection(RoentgenType, center, rotation, 1f, new Axis[2] { axes[0], axes[1] }, 1.5f, new Arc[1] { new Arc() { a = axes[0], b = axes[1] } }, null, 2f);
        }

        /// <summary>
        /// Used while orbiting: draws only the scaled preview and starts the timer that Update uses
        /// to replace it with a full draw.
        /// </summary>
        private void OrientRoentgenToDirection(Vector3 direction, Vector3 up, Vector3 position, float zoom)
        {
            Quaternion rotation = Quaternion.LookRotation(direction, up);
            visualizationProjection.texture = roentgenController.lowResolutionTarget;
            visualization2D.texture = roentgenController.lowResolutionTarget;
            roentgenController.DrawScaledRoentgenProjection(position, rotation, zoom);
            isRoentgenScaled = true;
            scaledRoentgenTimer = 0f;
        }

        /// <summary>
        /// The centre is the average of the points: the midpoint for two, the centroid for three.
        /// For example, (0,0,0) and (10,0,0) give (5,0,0), and adding (0,9,0) gives (10/3, 3, 0).
        /// </summary>
        private void OrientRoentgenToPoints(Point first, Point second, Axis upAxis, Axis forwardAxis, Axis measurementAxis = null, Point thirdPoint = null)
        {
            Vector3 center = thirdPoint != null
                ? (first.point + second.point + thirdPoint.point) / 3
                : (first.point + second.point) / 2;
            Quaternion rotation = Quaternion.LookRotation(forwardAxis.vector, upAxis.vector);
            if (measurementAxis != null)
            {
                // The measured axis is drawn only for one ProductManager product setting;
                // otherwise no axes are drawn.
                Axis[] axis = ProductManager.productName == ProductName.OrthoWrist ? new Axis[] { measurementAxis } : null;
                roentgenController.DrawRoentgenProjection(RoentgenType, center, rotation, 1.25f, axis, 1.5f, null, new Point[2] { first, second }, 5f);
            }
            else
            {
                roentgenController.DrawRoentgenProjection(RoentgenType, center, rotation, 1.25f, null, 1f, null, new Point[3] { first, second, thirdPoint }, 5f);
            }
        }

        /// <summary>
        /// Looks up the preset's four axes by name, draws the projection centred between the first
        /// two and facing along the forward axis, and turns the orientator camera to the same view.
        /// </summary>
        private void OrientRoentgenToProjection(RoentgenProjection.Projection projection)
        {
            Axis[] axes = new Axis[4];
            axes[0] = Array.Find(measurementAxes, x => x.name.Equals(projection.firstAxis));
            axes[1] = Array.Find(measurementAxes, x => x.name.Equals(projection.secondAxis));
            axes[2] = Array.Find(measurementAxes, x => x.name.Equals(projection.upAxis));
            axes[3] = Array.Find(measurementAxes, x => x.name.Equals(projection.forwardAxis));
            Vector3 center = GetProjectionCenter(axes[0], axes[1]);
            Quaternion rotation = Quaternion.LookRotation(axes[3].vector, axes[2].vector);
            roentgenController.DrawRoentgenProjection(RoentgenType, center, rotation, 1.25f, null, 1f, null, null, 2f);
            // The 3D orientator then shows the direction the projection faces.
            OrientCameraToProjection(center, axes[3].vector);
        }

        /// <summary>
        /// The camera's offset is the centre relative to the orientator pivot, and its zoom is
        /// baseZoom divided by 1.25, which is larger or smaller depending on how the camera
        /// controller treats zoom.
        /// </summary>
        private void OrientCameraToProjection(Vector3 center, Vector3 forward)
        {
            // The forward vector converts to yaw = atan2(x, z) and pitch = atan2(-y, horizontal
            // length). Unity +X gives yaw 90, pitch 0.
            Vector3 direction = MathUtility.DicomToUnity(forward).normalized;
            Vector2 xzAxis = new Vector2(direction.x, direction.z);
            float x = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            float y = Mathf.Atan2(-direction.y, xzAxis.magnitude) * Mathf.Rad2Deg;
            cameraControllerOrientator.OrientCamera(center - alignedTransformOrientator.position, new Vector3(y, x, 0f), cameraControllerOrientator.baseZoom / 1.25f);
        }

        /// <summary>
        /// Averages the midpoints of the two axes. For example, axes from (0,0,0) to (10,0,0) and
        /// from (0,10,0) to (0,20,0) have midpoints (5,0,0) and (0,15,0), giving (2.5,7.5,0).
        /// </summary>
        private Vector3 GetProjectionCenter(Axis first, Axis second)
        {
            Vector3 firstCenter = (first.start + first.end) / 2;
            Vector3 secondCenter = (second.start + second.end) / 2;
            return (firstCenter + secondCenter) / 2;
        }

        /// <summary>
        /// Normal returns cells to the color stored when the row was built. Highlighted and
        /// Selected use fixed colors, both with the highlighted font color.
        /// </summary>
        private void SetRowColors(TableRow row, TableRowState state)
        {
            switch (state)
            {
                case TableRowState.Normal:
                    foreach (TableCell tableCell in row.Cells)
                    {
                        tableCell.image.color = row.originalColor;
                        tableCell.GetComponentInChildren<TextMeshProUGUI>().color = normalFontColor;
                    }
                    break;
                case TableRowState.Highlighted:
                    foreach (TableCell tableCell in row.Cells)
                    {
                        tableCell.image.color = highlightedColor;
                        tableCell.GetComponentInChildren<TextMeshProUGUI>().color = highlightedFontColor;
                    }
                    break;
                case TableRowState.Selected:
                    foreach (TableCell tableCell in row.Cells)
                    {
                        tableCell.image.color = selectedColor;
                        tableCell.GetComponentInChildren<TextMeshProUGUI>().color = highlightedFontColor;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes one PNG per non-NaN entry of the analysis and returns their paths. A fixed 1024
        /// by 662 target, rounded to 1032 by 664, is used for the images, and the on-screen target
        /// and size are restored afterwards. Entries must already be in measurements, that is,
        /// shown through ParseAndDisplayAnalyses.
        /// </summary>
        public List<string> SaveAnalysisImagesToFolder(Analysis analysis, string folderPath)
        {
            List<string> filePaths = new List<string>();
            // The current target and size are kept so that they can be put back after the images
            // are written.
            RenderTexture target = roentgenController.highResolutionTarget;
            Vector2 size = roentgenController.actualSizeOnScreen;
            // The on-screen size is set to the rounded texture size, so the drawings fill the
            // whole image.
            roentgenController.highResolutionTarget = CreateRoentgenTexture(new Vector2(1024, 662));
            roentgenController.highResolutionTarget.Create();
            roentgenController.actualSizeOnScreen = new Vector2(roentgenController.highResolutionTarget.width, roentgenController.highResolutionTarget.height);
            foreach (KeyValuePair<string, Dictionary<string, Analysis.Measurement>> section in analysis.sections)
            {
                foreach (KeyValuePair<string, Analysis.Measurement> entry in section.Value)
                {
                    // NaN entries are skipped, the same entries that get no table row.
                    if (!float.IsNaN(entry.Value.value))
                    {
                        measurements.TryGetValue(entry.Key, out Analysis.Measurement measurement);
                        OrientRoentgenToMeasurement(measurement);
                        // Each orientation draws into the temporary target, which is then read
                        // back as a float texture and flipped vertically before it is saved.
                        Texture2D image = roentgenController.highResolutionTarget.CopyToTexture2D(TextureFormat.RGBAFloat, false);
                        TextureOperationStack operations = TextureOperationStack.Create(image);
                        FlipVerticallyOperation.FlipVertically(operations).Execute();
                        // Slashes in the key become spaces in the file name; for example, "A/B" is
                        // saved as "A B.png".
                        string filePath = Path.Combine(folderPath, entry.Key.Replace("/", " ") + ".png");
                        image.SaveAsPng(filePath);
                        Destroy(image);
                        filePaths.Add(filePath);
                    }
                }
            }
            // Releases the temporary target and puts back the on-screen target, then resets the
            // projection, shows axes flagged visible again and drops the row selection.
            roentgenController.highResolutionTarget.Release();
            roentgenController.highResolutionTarget = target;
            roentgenController.actualSizeOnScreen = size;
            SetRoentgenToDefault();
            foreach (AxisDisplaySlot analyzedAxis in analyzedAxes.Values)
            {
                if (analyzedAxis.axis.visible)
                {
                    analyzedAxis.SetVisible(true);
                }
            }
            selectedRow = null;
            return filePaths;
        }

        /// <summary>
        /// Saves the currently displayed high-resolution projection to a path chosen in a save
        /// dialog, suggesting the dropdown label as the file name.
        /// </summary>
        private void SaveProjectionImageToFolder()
        {
            string filePath = Dialogs.SelectSavePath("PNG Files (*.png)|*.png", "Save Image", null, projectionsDropdown.GetLabelText() + ".png");
            // A null or empty path, as returned when the dialog gives no path, writes nothing.
            if (!string.IsNullOrEmpty(filePath))
            {
                Texture2D image = roentgenController.highResolutionTarget.CopyToTexture2D(TextureFormat.RGBAFloat, false);
                TextureOperationStack operations = TextureOperationStack.Create(image);
                FlipVerticallyOperation.FlipVertically(operations).Execute();
                // The path is rebuilt from the chosen directory and the name returned by
                // PathUtility.GetFilenameWithExtension with ".png".
                filePath = Path.Combine(Path.GetDirectoryName(filePath), PathUtility.GetFilenameWithExtension(filePath, ".png"));
                image.SaveAsPng(filePath);
            }
        }

        /// <summary>
        /// Returns the view to its measurements-panel state and removes tables, simulated data,
        /// mesh and axis displays and projection presets, so new results can be loaded.
        /// </summary>
        public void Clear()
        {
            panelManager.SelectPanel(measurementsPanel);
            measurementsViewport.SetActive(true);
            projectionsViewport.SetActive(false);
            measurementsProjectionTypeToggles.SetActive(false);
            projectionsProjectionTypeToggles.SetActive(false);
            // Setting isOn fires the toggle listeners when the value changes, which redraws
            // through OnRoentgenTypeChanged only while the view is active.
            measurementsFullToggle.isOn = true;
            projectionsFullToggle.isOn = true;
            ClearResultTables();
            simulatedResults.Clear();
            simulatedMeasurements.Clear();
            foreach (MeshDisplaySlot analyzedMesh in analyzedMeshes.Values)
            {
                analyzedMesh.Clear();
            }
            analyzedMeshes.Clear();
            foreach (AxisDisplaySlot analyzedAxis in analyzedAxes.Values)
            {
                analyzedAxis.Clear();
            }
            analyzedAxes.Clear();
            selectedProjection = null;
            projectionsDropdown.Clear();
        }

        /// <summary>
        /// Empties the measurement lookup, the selection and the title rows, then destroys every
        /// result table object.
        /// </summary>
        private void ClearResultTables()
        {
            measurements.Clear();
            selectedRow = null;
            titleRows.Clear();
            foreach (TableLayout table in resultTables)
            {
                // Destroyed Unity objects compare equal to null, so tables already destroyed
                // elsewhere are skipped.
                if (table != null)
                {
                    Destroy(table.gameObject);
                }
            }
            resultTables.Clear();
        }
    }

}
