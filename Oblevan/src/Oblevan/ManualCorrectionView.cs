/*
 * Runs a manual correction tab in which an image is shown in three slice viewers and a 3D render
 * view, and an annotation label map over that image can be edited. Awake hooks private handlers
 * onto the class's events, and Start hooks buttons and toggles onto those events, so a click goes
 * from control to event to handler and usually ends by refreshing all three viewers. The handlers
 * share the label map, the selected label index and the undo and redo stacks. Initialize has to
 * run before SetPatientMesh or the first Update, because it creates the patient mesh slot and
 * fetches the camera components. SetImageAndLabelMapData turns segmentation editing on, and
 * SetImageData turns it off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Oblevan.UI;
using Dicom;
using UnityEngine.Assertions;

/// <summary>
/// This script sets the "Manual Correction" tab.
/// </summary>

namespace Oblevan
{
    /// <summary>
    /// Implements ITabView, so the tab is also driven through GetViewIndex, GetPanels and
    /// SetVisible.
    /// </summary>
    public class ManualCorrectionView : MonoBehaviour, ITabView
    {
        //Side Panel
        [Header("Side Panel")]
		[SerializeField] GameObject annotationGroup;
		[SerializeField] GameObject newClearGroup;
        [SerializeField] UnityEngine.UI.Button updateMeshesButton;
        [SerializeField] UnityEngine.UI.Button newAnnotationButton;
        [SerializeField] UnityEngine.UI.Button clearAnnotationButton;

        [SerializeField] GameObject newAnnotationMenu;
        [SerializeField] TMP_InputField newAnnotationNameInputField;
        [SerializeField] UnityEngine.UI.Button createButton;
        [SerializeField] UnityEngine.UI.Button cancelButton;

        [SerializeField] UnityEngine.UI.ToggleGroup interactionTypeToggleGroup;
        [SerializeField] UnityEngine.UI.Toggle brushToggle;
        [SerializeField] UnityEngine.UI.Toggle smartToolToggle;
        [SerializeField] UnityEngine.UI.Toggle eraserToggle;
        [SerializeField] UnityEngine.UI.Toggle moveToggle;
        [SerializeField] UnityEngine.UI.Toggle labelToggle;
        [SerializeField] UnityEngine.UI.Toggle zoomToggle;
        /// <summary>
        /// Public so that callers can change interactability when they push new steps onto
        /// undoSteps.
        /// </summary>
        [SerializeField] public UnityEngine.UI.Button undoButton;
        [SerializeField] public UnityEngine.UI.Button redoButton;
        PanelManager panelManager;
        /// <summary>
        /// Null when the loaded image has no label map. In that state the annotation handlers are
        /// not usable and the segmentation controls are hidden.
        /// </summary>
        [HideInInspector] public AnnotationLabelMap annotationLabelMap;
        /// <summary>
        /// Key into labelDictionary for the label being edited. It is passed to ClearAnnotation and
        /// GetVolume.
        /// </summary>
        [HideInInspector] public int currentLabelMapIndex;
        /// <summary>
        /// Each entry is one edit step, held as a list of label map points. UndoAction and
        /// RedoAction swap entries between the two stacks. Both stacks are created in Start and are
        /// null until Start has run.
        /// </summary>
        public Stack<List<DicomPoint>> undoSteps;
        public Stack<List<DicomPoint>> redoSteps;
        [SerializeField] GameObject segmentationExitPanel;
        [SerializeField] UnityEngine.UI.Button saveStlsButton;
        public MedicalImage<short> currentImage;

        //Cursors
        [Header("Cursors")]
        [SerializeField] Texture2D moveCursor;
        [SerializeField] Texture2D pickerCursor;
        [SerializeField] Texture2D zoomCursor;
        /// <summary>
        /// Exposed for the tools, which set these as mouse cursors. SetVisible puts the default
        /// cursor back when the tab is hidden.
        /// </summary>
        public Texture2D MoveCursor => moveCursor;
        public Texture2D LabelCursor => pickerCursor;
        public Texture2D ZoomCursor => zoomCursor;

        //Misc
        CameraController cameraController;
        ViewerViewControls viewerViewControls;
        Transform analyzedMeshesParent;
        Transform analyzedAxesParent;
        Transform analyzedPointsParent;
        Axis[] measurementAxes;
        Point[] measurementPoints;

        //Corrected objects
        Transform correctedObjectsParent;

        /// <summary>
        /// These events are the only path from UI controls to behaviour. Extra subscribers can
        /// listen to the same clicks, and updateMeshes and saveSegmentedSTLs have no handler in
        /// this class.
        /// </summary>
        public event Action updateMeshes;
        public event Action newAnnotation;
        public event Action createAnnotation;
        public event Action cancelAnnotation;
        public event Action clearAnnotation;
        public event Action<bool, InteractionType> interactionTypeToggled;
        public event Action undoAction;
        public event Action redoAction;
        public event Action saveSegmentedSTLs;
        public event Action<bool> manageSegmentationFeatures;

        void Awake()
        {
            panelManager = new PanelManager();

            // newAnnotation and cancelAnnotation share one handler that toggles the menu, so
            // Cancel closes a menu that the New button opened.
            newAnnotation += ShowNewAnnotationMenu;
            createAnnotation += CreateNewAnnotation;
            cancelAnnotation += ShowNewAnnotationMenu;
            clearAnnotation += ClearAnnotation;
            interactionTypeToggled += InteractionTypeToggled;

            redoAction += RedoAction;
            undoAction += UndoAction;

            manageSegmentationFeatures += ManageSegmentationFeatures;

            // The new annotation menu starts hidden, so the first toggle in ShowNewAnnotationMenu
            // opens it.
            newAnnotationMenu.SetActive(false);
        }
        void Start()
        {
            updateMeshesButton.onClick.AddListener(() =>
            {
                updateMeshes?.Invoke();
            });
            newAnnotationButton.onClick.AddListener(() =>
            {
                newAnnotation?.Invoke();
            });
            createButton.onClick.AddListener(() =>
            {
                createAnnotation?.Invoke();
            });
            cancelButton.onClick.AddListener(() =>
            {
                cancelAnnotation?.Invoke();
            });
            clearAnnotationButton.onClick.AddListener(() =>
            {
                clearAnnotation?.Invoke();
            });


            smartToolToggle.onValueChanged.AddListener(delegate
            {
                interactionTypeToggled?.Invoke(smartToolToggle.isOn, InteractionType.SmartTool);
            });
            brushToggle.onValueChanged.AddListener(delegate
            {
                interactionTypeToggled?.Invoke(brushToggle.isOn, InteractionType.Brush);
            });
            eraserToggle.onValueChanged.AddListener(delegate
            {
                interactionTypeToggled?.Invoke(eraserToggle.isOn, InteractionType.Eraser);
            });
            moveToggle.onValueChanged.AddListener(delegate
            {
                interactionTypeToggled?.Invoke(moveToggle.isOn, InteractionType.Move);
            });
            labelToggle.onValueChanged.AddListener(delegate
            {
                interactionTypeToggled?.Invoke(labelToggle.isOn, InteractionType.LabelPicker);
            });
            zoomToggle.onValueChanged.AddListener(delegate {
                interactionTypeToggled?.Invoke(zoomToggle.isOn, InteractionType.Zoom);
            });

            undoButton.onClick.AddListener(() =>
            {
                undoAction?.Invoke();
            });
            redoButton.onClick.AddListener(() =>
            {
                redoAction?.Invoke();
            });

            saveStlsButton.onClick.AddListener(() =>
            {
                saveSegmentedSTLs?.Invoke();
            });

            // The toggle is shown only if a label map was set before Start ran.
            // SetImageAndLabelMapData and SetImageData switch it later.
            if(annotationLabelMap == null)
            {
                enableSegmentationToggle.isOn = false;
                enableSegmentationToggle.gameObject.SetActive(false);
            }
            else
            {
                enableSegmentationToggle.isOn = true;
                enableSegmentationToggle.gameObject.SetActive(true);
            }

            enableSegmentationToggle.onValueChanged.AddListener(delegate
            {
                manageSegmentationFeatures?.Invoke(enableSegmentationToggle.isOn);
            });

            // The toggle group keeps one tool on at a time. Switching tools therefore raises an
            // off event for the old toggle, and InteractionTypeToggled ignores that event.
            interactionTypeToggleGroup.RegisterToggle(smartToolToggle);
            interactionTypeToggleGroup.RegisterToggle(brushToggle);
            interactionTypeToggleGroup.RegisterToggle(eraserToggle);
            interactionTypeToggleGroup.RegisterToggle(moveToggle);
            interactionTypeToggleGroup.RegisterToggle(labelToggle);
            interactionTypeToggleGroup.RegisterToggle(zoomToggle);
            // Smart tool is the default tool. Undo and redo start disabled because both stacks are
            // still empty.
            smartToolToggle.isOn = true;
            undoButton.interactable = false;
            redoButton.interactable = false;
            undoSteps = new Stack<List<DicomPoint>>();
            redoSteps = new Stack<List<DicomPoint>>();

        }
        /// <summary>
        /// The segmentation exit panel is shown only while this component is enabled.
        /// </summary>
        void OnEnable()
        {
            segmentationExitPanel.SetActive(true);
        }
        void OnDisable()
        {
            segmentationExitPanel.SetActive(false);
        }

        public void Initialize()
        {
            //Init tools
            _patientMaterial = Instantiate(patientMaterial);
            _patientMaterial.renderQueue += 1;//Avoids transparency sorting issue when clipping

            viewerViewControls = GetComponent<ViewerViewControls>();
            cameraController = this.GetComponent<CameraController>();
            // The controller needs its controls and the aligned transform before any of the bounds
            // calls in SetPatientMesh or SetCameraBoundsAndTransform.
            cameraController.controls = viewerViewControls;
            cameraController.Initialize(alignedTransform);




            //Init shaders
            _analyzedMeshMaterial = Instantiate(analyzedMeshMaterial);
            // Starting shader state of the analyzed mesh copy. SetAnalyzedMeshesAndAxes later sets
            // _UseTransparency to 0.
            _analyzedMeshMaterial.SetFloat("_UseVertexColours", 0);
            _analyzedMeshMaterial.SetInt("_UseTransparency", 2);
            _analyzedMeshMaterial.SetColor("_ClipColor", Color.white);
            _analyzedMeshMaterial.SetFloat("_ClipAlpha", 1);


            //Init displays
            patientMeshSlot = new MeshDisplaySlot(transform, _patientMaterial, "PatientMesh", null);

        }

        void Update()
        {

            //Scaling render texture with viewport
            if (viewTarget3D.hasChanged)
            {
                viewTarget3D.hasChanged = false;

                viewerViewControls.SetViewRect(viewTarget3D);

                if (cameraController._camera.targetTexture != null)
                {
                    // A copy of the current target texture is taken, so its format settings carry
                    // over. Only its size is changed, with float sizes cut to ints. A rect of
                    // 800.6 by 450.2 gives an 800 by 450 texture. The old texture is then
                    // released, and the camera and the RawImage both get the new one.
                    RenderTexture rt = Instantiate(cameraController._camera.targetTexture);
                    rt.name = "ResizedResultsView3DRenderTexture";
                    rt.width = (int)viewTarget3D.rect.width;
                    rt.height = (int)viewTarget3D.rect.height;

                    cameraController._camera.targetTexture.Release();
                    cameraController._camera.targetTexture = rt;
                    visualization3D.texture = rt;


                }

            }

        }

        #region Segmentation features


        [SerializeField] GameObject segmentationUiFeatures;
        [SerializeField] AdvancedContour contourPrefab;
        [SerializeField] UnityEngine.UI.Toggle enableSegmentationToggle;
        [SerializeField] private Main3DView mainView;
        [SerializeField] private Oblevan.UI.PanelBox manualCorrectionPanel;
        [SerializeField] private DicomImageViewer axialView;
        [SerializeField] private DicomImageViewer coronalView;
        [SerializeField] private DicomImageViewer sagittalView;
        [SerializeField] UnityEngine.UI.Text currentAnnotationVolumeText;
        [SerializeField] private Oblevan.UI.PanelBox dicomImageControls;
        [SerializeField] CustomDropdown currentAnnotationDropDown;
        [SerializeField] public ColorSettings colorSettings;

        public bool IsSegmentationToggled { get => isSegmentationToggled; set => isSegmentationToggled = value; }
        bool isSegmentationToggled = true;
        /// <summary>
        /// Enters segmentation mode: stores the map, builds the label dropdown, gives the image to
        /// all three viewers and selects label key 0. Key 0 has to be in labelDictionary and in the
        /// dropdown values, because its name indexes values.
        /// </summary>
        public void SetImageAndLabelMapData(AnnotationLabelMap annotationLabelMap, MedicalImage<short> image)
        {
            this.annotationLabelMap = annotationLabelMap;
            InitLabelAnnotationDropdown();
            currentImage = image;
            axialView.SetImageData(image);
            coronalView.SetImageData(image);
            sagittalView.SetImageData(image);

            annotationLabelMap.labelDictionary.TryGetValue(0, out string currentLabel);
            currentAnnotationDropDown.SetSelectedValue(currentLabel);
            // Called directly so that the volume text and the selected index are set even though
            // no dropdown click took place.
            OnCurrentAnnotationChanged(currentAnnotationDropDown.values[currentLabel]);
            enableSegmentationToggle.gameObject.SetActive(true);
            enableSegmentationToggle.isOn = true;
            segmentationUiFeatures.SetActive(true);

            moveToggle.isOn = false;
            zoomToggle.isOn = false;
            eraserToggle.isOn = false;

            brushToggle.isOn = false;
            labelToggle.isOn = false;
            smartToolToggle.isOn = true;
            // Called directly because setting smartToolToggle.isOn raises no event if it was
            // already on, and the viewers would then keep their old tool.
            InteractionTypeToggled(true, InteractionType.SmartTool);

            // Stores the half size (extents) of the image bounds. SetPlanes uses it to scale the
            // slice planes.
            imageSize = image.GetBounds().extents;
        }

        /// <summary>
        /// Leaves segmentation mode for an image with no labels. It destroys the analyzed meshes,
        /// axes and points, empties their dictionaries, drops the label map, hides the segmentation
        /// UI and switches the viewers to the Move tool.
        /// </summary>
        public void SetImageData(MedicalImage<short> image)
        {
            if (analyzedMeshesParent != null)
            {
                Destroy(analyzedMeshesParent.gameObject);
            }
            analyzedMeshes.Clear();
            if (analyzedAxesParent != null)
            {
                Destroy(analyzedAxesParent.gameObject);
            }
            analyzedAxes.Clear();
            if (analyzedPointsParent != null)
            {
                Destroy(analyzedPointsParent.gameObject);
            }
            analyzedPoints.Clear();
            annotationLabelMap = null;

            currentImage = image;
            axialView.SetImageData(image);
            coronalView.SetImageData(image);
            sagittalView.SetImageData(image);
            enableSegmentationToggle.gameObject.SetActive(false);
            segmentationUiFeatures.SetActive(false);

            InteractionTypeToggled(true, InteractionType.Move);
            zoomToggle.isOn = false;
            moveToggle.isOn = true;
            imageSize = image.GetBounds().extents;
        }

        /// <summary>
        /// Initializes the dropdown menu for the annotation label  only with label values that are possible to find in the image
        /// </summary>
        private void InitLabelAnnotationDropdown()
        {
            if (annotationLabelMap == null)
                return;
            // Lists only the label values that occur in the data, in ascending order. Data holding
            // the values 0, 3, 1, 3 gives the entries 0, 1 and 3. A value with no name in
            // labelDictionary is shown as "other".
            var labels = annotationLabelMap.DataShort.Distinct().ToList();
            labels.Sort();
            List<string> names = new List<string>();
            foreach (var label in labels)
            {
                annotationLabelMap.labelDictionary.TryGetValue(label, out string value);
                if(value == null)
                    value = "other";
                names.Add(value);
            }
            if (!currentAnnotationDropDown.isActiveAndEnabled)
            {
                currentAnnotationDropDown.gameObject.SetActive(true);
            }
            currentAnnotationDropDown.Clear();
            currentAnnotationDropDown.SetValues(names, 0);
            // The first entry gets neither the selection handler nor a colour. For each other
            // entry the key is found again from its name. If no label has that name,
            // FirstOrDefault returns a default pair, so the key is 0.
            foreach (var e in currentAnnotationDropDown.values.Values.Skip(1))
            {
                e.OnValueSelected += OnCurrentAnnotationChanged;
                int key = annotationLabelMap.labelDictionary.Where(x => x.Value == e.name).FirstOrDefault().Key;
                e.gameObject.GetComponent<ColorIconButton>().SetStatusIconColor(colorSettings.GetSegmentationBoneColor(key));
            }
        }

        /// <summary>
        /// Rebuilds the dropdown from every name in labelDictionary, whether or not that label
        /// occurs in the data. It does not clear the dropdown itself, so callers clear it first, as
        /// CreateNewAnnotation does.
        /// </summary>
        private void InitAnnotationDropdown()
        {
            if (annotationLabelMap.labelDictionary == null)
                return;
            List<string> values = new List<string>();
            foreach (var entry in annotationLabelMap.labelDictionary)
            {
                values.Add(entry.Value);
            }
            if (!currentAnnotationDropDown.isActiveAndEnabled)
            {
                currentAnnotationDropDown.gameObject.SetActive(true);
            }
            currentAnnotationDropDown.SetValues(values, 1);
            foreach (var e in currentAnnotationDropDown.values.Values.Skip(1))
            {
                e.OnValueSelected += OnCurrentAnnotationChanged;
            }
        }

        /// <summary>
        /// Selects a label by its key, from outside the dropdown. The dropdown shows its name and
        /// the viewers redraw with it. The volume text is not updated here.
        /// </summary>
        public void ChangeSelectedLabel(int index)
        {
            currentAnnotationDropDown.SetSelectedValue(annotationLabelMap.GetLabelNameWithIndex(index));
            currentLabelMapIndex = index;
            RefreshAllAnnotationViews();
        }
        private void OnCurrentAnnotationChanged(CustomDropdown.Value value)
        {
            // Names that are not in labelDictionary, such as "other", leave the selection as it
            // was. If two keys share a name, the first one found in the dictionary wins.
            if (!annotationLabelMap.labelDictionary.ContainsValue(value.name))
                return;
            var key = annotationLabelMap.labelDictionary.Where(x => x.Value == value.name).FirstOrDefault().Key;
            currentLabelMapIndex = key;
            annotationLabelMap.labelDictionary.TryGetValue(key, out string currentLabel);
            currentAnnotationVolumeText.text = currentLabel + " volume: " + annotationLabelMap.GetVolume(currentLabelMapIndex);
            RefreshAllAnnotationViews();
        }
        private void RefreshAllAnnotationViews()
        {
            axialView.RefreshView();
            coronalView.RefreshView();
            sagittalView.RefreshView();
        }
        private void ShowNewAnnotationMenu()
        {
            // Each call flips the menu between open and closed. The layout is rebuilt at once so
            // that the controls panel resizes in the same frame rather than on the next layout
            // pass.
            newAnnotationMenu.SetActive(!newAnnotationMenu.activeInHierarchy);
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(dicomImageControls.GetComponent<RectTransform>());
        }
        private void CreateNewAnnotation()
        {
            Debug.Log("Create new annotation");
            string name = newAnnotationNameInputField.text;
            if (string.IsNullOrEmpty(name))
            {
                NotificationUtility.IssueInformation("AnnotationNameEmpty");
                return;
            }
            // The duplicate check ignores case, so "Femur" is rejected if "FEMUR" exists.
            if (annotationLabelMap.labelDictionary.Any(n => n.Value.ToUpper().Equals(name.ToUpper())))
            {
                NotificationUtility.IssueInformation("AnnotationAlreadyExists", name);
                return;
            }

            // The new key is one above the largest key in use. Keys 0, 1, 2 and 5 give 6. Keys.Max
            // throws if labelDictionary is empty, so at least one label must exist.
            annotationLabelMap.labelDictionary.Add(annotationLabelMap.labelDictionary.Keys.Max() + 1, name);
            currentAnnotationDropDown.Clear();
            InitAnnotationDropdown();
            currentAnnotationDropDown.SetSelectedValue(name);
            // The largest key is now the one just added, so the new label becomes the one being
            // edited.
            currentLabelMapIndex = annotationLabelMap.labelDictionary.Keys.Max();
            RefreshAllAnnotationViews();
            newAnnotationNameInputField.text = "";
            // The menu is open at this point because Create was clicked in it, so this toggle
            // closes it.
            ShowNewAnnotationMenu();
        }
        private void ClearAnnotation()
        {
            annotationLabelMap.ClearAnnotation(currentLabelMapIndex);
            Debug.Log("Selected value: " + currentAnnotationDropDown.GetSelectedValue().name);
            RefreshAllAnnotationViews();
        }

        public void Clear()
        {
            currentAnnotationDropDown.Clear();
            newAnnotationNameInputField.text = "";
        }
        public void InteractionTypeToggled(bool toggleValue, InteractionType interactionType)
        {
            // Off events from the toggle group are ignored. Only the toggle that turns on passes
            // its tool to the viewers.
            if (!toggleValue)
                return;
            axialView.SetInteractionType(interactionType);
            coronalView.SetInteractionType(interactionType);
            sagittalView.SetInteractionType(interactionType);
            RefreshAllAnnotationViews();
        }

        internal void VisualizeCurrentPlane(int currentSliceIndex, DicomImageViewer.CutPlane selectedPlane, IntVector3 dp, int brushSize)
        {
            axialView.VisualizeActivePlane(currentSliceIndex, selectedPlane, dp, brushSize);
            coronalView.VisualizeActivePlane(currentSliceIndex, selectedPlane, dp, brushSize);
            sagittalView.VisualizeActivePlane(currentSliceIndex, selectedPlane, dp, brushSize);
        }

        /// <summary>
        /// Before a step is applied, the map's current points at the same coordinates are saved on
        /// the other stack. Redo can then restore exactly what this undo overwrites. Say a step
        /// holds points at (10,20,5) and (11,20,5): their current values go to redoSteps, and then
        /// the stored points are written back through AddPoint.
        /// </summary>
        public void UndoAction()
        {
            if (undoSteps.Count <= 0) return;
            var stepBack = undoSteps.Pop();
            redoSteps.Push(GetCurrentPoints(stepBack));
            redoButton.interactable = true;
            foreach (var point in stepBack)
            {
                annotationLabelMap.AddPoint(point);
            }
            RefreshAllAnnotationViews();
            // Undo stays usable until the stack runs empty. Redo was enabled above because one
            // step has just been pushed onto it.
            if (undoSteps.Count == 0) undoButton.interactable = false;
        }

        /// <summary>
        /// Mirrors UndoAction. The state being replaced goes onto undoSteps, so undo and redo can
        /// alternate any number of times over the same step.
        /// </summary>
        public void RedoAction()
        {
            if (redoSteps.Count <= 0) return;
            var stepForward = redoSteps.Pop();
            undoButton.interactable = true;
            undoSteps.Push(GetCurrentPoints(stepForward));
            foreach (var point in stepForward)
            {
                annotationLabelMap.AddPoint(point);
            }
            RefreshAllAnnotationViews();
            if (redoSteps.Count == 0) redoButton.interactable = false;
        }

        /// <summary>
        /// Reads the map's current point at each coordinate of the given list. The result has the
        /// same count and order, ready to be written back later.
        /// </summary>
        private List<DicomPoint> GetCurrentPoints(List<DicomPoint> points)
        {
            var newPoints = new List<DicomPoint>();
            foreach (var point in points)
            {
                newPoints.Add(annotationLabelMap.GetPoint(point.x, point.y, point.z));
            }
            return newPoints;
        }

        public void ResetAllViews()
        {
            axialView.ResetView();
            coronalView.ResetView();
            sagittalView.ResetView();
        }

        /// <summary>
        /// Locks the panel while meshes are rebuilt. MeshUpdateEnded has to follow, or the panel
        /// stays locked.
        /// </summary>
        internal void MeshUpdateStarted()
        {
            manualCorrectionPanel.Disable(true);
        }

        internal void MeshUpdateEnded()
        {
            manualCorrectionPanel.Enable();
        }
        #endregion

        //Visualizations
        #region Visualize data

        Dictionary<string, MeshDisplaySlot> analyzedMeshes = new Dictionary<string, MeshDisplaySlot>();// Where Unity objects are stored
        Dictionary<string, AxisDisplaySlot> analyzedAxes = new Dictionary<string, AxisDisplaySlot>();
        Dictionary<string, PointDisplaySlot> analyzedPoints = new Dictionary<string, PointDisplaySlot>();
        Dictionary<string, AnalyzedObject> correctedObjects = new Dictionary<string, AnalyzedObject>();
        //Visualization
        [Header("Vizualisation")]
        [SerializeField] private UnityEngine.UI.RawImage visualization3D;
        [SerializeField] private RectTransform viewTarget3D;
        //Misc
        [Header("Misc.")]
        [SerializeField] Transform alignedTransform;
        [SerializeField] Material patientMaterial;
        [SerializeField] Material analyzedMeshMaterial;
        [SerializeField] Material displayMaterial;
        [SerializeField] Material metalMaterial;
        public int viewIndex { get; set; }

        Material _patientMaterial;
        Material _analyzedMeshMaterial;
        MeshDisplaySlot patientMeshSlot;
        public int GetViewIndex()
        {
            return viewIndex;
        }

        public PanelBox[] GetPanels()
        {
            // This tab offers only the image controls panel to the panel system.
            return new PanelBox[] { dicomImageControls };
        }

        public void SetVisible(bool value)
        {
            if (!value)
            {
                // Puts the default cursor back when the tab is hidden, so a tool cursor does not
                // stay on screen in other tabs.
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            }

            gameObject.SetActive(value);
        }

        public void SetPatientMesh(Mesh mesh, MedicalImage<short> image, Quaternion rotation)
        {
            // The aligned transform sits at the image centre with the given rotation. The camera
            // orbits it and SetPlanes places the slice planes on it.
            alignedTransform.position = image.GetBounds().center;
            alignedTransform.rotation = rotation;
            patientMeshSlot.SetMesh(mesh);
            cameraController.enabled = true;
            cameraController.InitializeBounds(image.GetBounds());
            // Enables the component so that Update begins resizing the render texture.
            this.enabled = true;
        }

        public void SetAnalyzedMeshesAndAxes(Mesh[] meshes, Axis[] axes, Point[] points = null)
        {
            measurementAxes = axes;
            measurementPoints = points;
            // The patient mesh is cleared once analyzed meshes arrive, so the two are not shown
            // over each other.
            if (patientMeshSlot.GetMesh())
            {
                patientMeshSlot.SetMesh(null);
            }
            if (analyzedMeshesParent != null)
            {
                Destroy(analyzedMeshesParent.gameObject);
            }
            analyzedMeshesParent = new GameObject("Analyzed Meshes Slot").transform;
            analyzedMeshesParent.parent = transform;
            analyzedMeshes.Clear();
            foreach (var mesh in meshes)
            {
                // Names starting with "Metal" or "Screw" get the metal material. All other meshes
                // share the one analyzed material copy, so later property changes on it affect all
                // of them at once.
                if (mesh.name.StartsWith("Metal") || mesh.name.StartsWith("Screw"))
                    analyzedMeshes.Add(mesh.name, new MeshDisplaySlot(analyzedMeshesParent, metalMaterial, mesh.name, mesh));
                else
                    analyzedMeshes.Add(mesh.name, new MeshDisplaySlot(analyzedMeshesParent, _analyzedMeshMaterial, mesh.name, mesh));
            }
            foreach (MeshDisplaySlot meshSlot in analyzedMeshes.Values)
            {
                // The Helper layer keeps these meshes out of the cut that reveals the inside.
                meshSlot.SetLayer(LayerMask.NameToLayer("Helper")); //Just to exclude revealing cutting
            }


            if (analyzedAxesParent != null)
            {
                Destroy(analyzedAxesParent.gameObject);
            }
            analyzedAxesParent = new GameObject("Analyzed Axes Slot").transform;
            analyzedAxesParent.parent = transform;
            analyzedAxes.Clear();
            foreach (var axis in axes)
            {
                analyzedAxes.Add(axis.name, AxisUtility.BuildWorldAxisDisplay(axis, analyzedAxesParent));
            }
            // Axes and points whose data marks them as not visible are built anyway and then
            // hidden, so they exist but are not drawn.
            foreach (AxisDisplaySlot axisSlot in analyzedAxes.Values)
            {
                if (!axisSlot.axis.visible)
                    axisSlot.SetVisible(false);
            }

            if (analyzedPointsParent != null)
            {
                Destroy(analyzedPointsParent.gameObject);
            }
            analyzedPointsParent = new GameObject("Analyzed Points Slot").transform;
            analyzedPointsParent.parent = transform;
            analyzedPoints.Clear();
            // With no points the parent object is still created, but it stays empty.
            if (points != null)
            {
                foreach (var point in points)
                {
                    analyzedPoints.Add(point.name, new PointDisplaySlot(point, analyzedPointsParent, displayMaterial));
                    analyzedPoints.Last().Value.color = Color.red;
                }
                foreach (PointDisplaySlot pointSlot in analyzedPoints.Values)
                {
                    if (!pointSlot.point.visible)
                        pointSlot.SetVisible(false);
                }
            }


            _analyzedMeshMaterial.SetInt("_UseTransparency", 0);
            // Saving is turned off here and turned on again only by SetCorrectedObjects.
            saveStlsButton.interactable = false; //Make sure that you can't save the same stls twice
        }

        /// <summary>
        /// Replaces the analyzed meshes with corrected ones. Metal and screw meshes use the metal
        /// material. Every other mesh uses the patient material and also gets its own contour made
        /// from the prefab.
        /// </summary>
        public void SetCorrectedObjects(Mesh[] meshes)
        {
            if (correctedObjectsParent != null)
            {
                Destroy(correctedObjectsParent.gameObject);
                // The dictionary is emptied only when an old parent existed, so its entries are
                // cleared together with their objects.
                correctedObjects.Clear();
            }
            if (analyzedMeshesParent != null)
            {
                Destroy(analyzedMeshesParent.gameObject);
            }

            correctedObjectsParent = new GameObject("Corrected Objects Slot").transform;
            correctedObjectsParent.parent = transform;
            for (int i = 0; i < meshes.Length; i++)
            {
                var meshName = meshes[i].name;
                correctedObjects.Add(meshName, new AnalyzedObject(meshName, correctedObjectsParent));
                if(meshName.StartsWith("Metal") || meshName.StartsWith("Screw"))
                    correctedObjects[meshName].AddMesh(meshes[i], metalMaterial);
                else
                {
                    correctedObjects[meshName].AddMesh(meshes[i], _patientMaterial);
                    var contour = Instantiate(contourPrefab);
                    correctedObjects[meshName].AddContour(contour);
                }
            }
            saveStlsButton.interactable = true;
        }
        #endregion

        public void SetCameraBoundsAndTransform(Bounds bounds, Quaternion rotation)
        {
            alignedTransform.position = bounds.center;
            alignedTransform.rotation = rotation;
            cameraController.InitializeBounds(bounds);
            // Resets the camera to a view from 45 and -45 degrees at its base zoom, looking at the
            // new bounds.
            cameraController.OrientCamera(Vector3.zero, new Vector2(45, -45), cameraController.baseZoom);
        }

        /// <summary>
        /// The Hounsfield range found in the image is passed to all three viewers.
        /// </summary>
        public void OnDicomBoundsCalculated(short minHu, short maxHu)
        {
            axialView.SetImageMinMax(minHu, maxHu);
            sagittalView.SetImageMinMax(minHu, maxHu);
            coronalView.SetImageMinMax(minHu, maxHu);
        }

        /// <summary>
        /// Turning segmentation on selects the smart tool, and turning it off selects Move. The
        /// handler is called directly and the toggle is set after it. If the toggle changes, its
        /// event calls InteractionTypeToggled again with the same tool.
        /// </summary>
        private void ManageSegmentationFeatures(bool value)
        {
            if(value)
            {
                IsSegmentationToggled = true;
                segmentationUiFeatures.SetActive(true);
                
                InteractionTypeToggled(true, InteractionType.SmartTool);
                smartToolToggle.isOn = true;

            }
            else
            {
                IsSegmentationToggled = false;
                segmentationUiFeatures.SetActive(false);
                InteractionTypeToggled(true, InteractionType.Move);
                moveToggle.isOn = true;
                
            }
            RefreshAllAnnotationViews();
        }

        #region Planes for 3D Viewer
        [Header("Planes for 3D view")]
        public GameObject axialPlane;
        public GameObject sagittalPlane;
        public GameObject coronalPlane;

        /// <summary>
        /// Extents of the image bounds, which is half the size on each axis.
        /// SetImageAndLabelMapData and SetImageData set it.
        /// </summary>
        Vector3 imageSize; 

        /// <summary>
        /// Puts the three slice planes at the image centre, each turned to its axis. Each plane is
        /// scaled to 2.2 times the larger of its two in-plane extents, which is 1.1 times the full
        /// size. Extents of (100, 80, 60) give scales of 220 for axial, 176 for sagittal and 220
        /// for coronal.
        /// </summary>
        public void SetPlanes()
        {
            axialPlane.SetActive(true);
            axialPlane.transform.position = alignedTransform.position;
            axialPlane.transform.eulerAngles= new Vector3(90,0,0);

            sagittalPlane.SetActive(true);
            sagittalPlane.transform.position= alignedTransform.position;
            sagittalPlane.transform.eulerAngles= new Vector3(0,0,0);

            coronalPlane.SetActive(true);
            coronalPlane.transform.position = alignedTransform.position;
            coronalPlane.transform.eulerAngles= new Vector3(0,0,90);

            // Holds the same Transform as alignedTransform, not a copy, so it follows any later
            // moves of that transform.
            baseTransform = alignedTransform;

           float maxScale=1;
            maxScale = Mathf.Max(imageSize.x, imageSize.y);
            maxScale *= 2.2f;
            axialPlane.transform.localScale = Vector3.one * maxScale;
            maxScale = Mathf.Max(imageSize.y, imageSize.z);
            maxScale *= 2.2f;
            sagittalPlane.transform.localScale = Vector3.one * maxScale;
            maxScale = Mathf.Max(imageSize.x, imageSize.z);
            maxScale *= 2.2f;
            coronalPlane.transform.localScale = Vector3.one * maxScale;
        }
        public Transform baseTransform { get; set; }
        [SerializeField] private float slicePlaneMoveSensitivity = 0.25f;
        /// <summary>
        /// Moves the plane to toggleValue times centre / initialSliceSliderValue along its axis.
        /// Subtracting currentPos and adding it back gives that value exactly. With a centre z of
        /// 150 and an initial value of 100, a slider at 120 puts the axial plane at z = 180, and a
        /// slider at 100 puts it at the centre. initialSliceSliderValue must not be zero. A
        /// planeType other than the three names leaves every plane where it is.
        /// </summary>
        public void ChangePlanePosition(float toggleValue, int sliceCount, int initialSliceSliderValue, string planeType)
        {
            if (planeType == "axial")
            { 
                var currentPos = axialPlane.transform.position.z;
                var result = (toggleValue * ((alignedTransform.position.z) / (initialSliceSliderValue)))- currentPos;
                axialPlane.transform.position = new Vector3(axialPlane.transform.position.x, axialPlane.transform.position.y, axialPlane.transform.position.z + result);
            }
            else if(planeType == "sagittal")
            {
                var currentPos = sagittalPlane.transform.position.y;
                var result = (toggleValue * ((alignedTransform.position.y) / (initialSliceSliderValue)))- currentPos;
                sagittalPlane.transform.position = new Vector3(sagittalPlane.transform.position.x, sagittalPlane.transform.position.y + result, sagittalPlane.transform.position.z);
            }
            else if(planeType == "coronal")
            {
                var currentPos = coronalPlane.transform.position.x;
                var result = (toggleValue * ((alignedTransform.position.x) / (initialSliceSliderValue))) - currentPos;
                coronalPlane.transform.position = new Vector3(coronalPlane.transform.position.x + result, coronalPlane.transform.position.y, coronalPlane.transform.position.z);
            }
        }
        #endregion
    }
}
