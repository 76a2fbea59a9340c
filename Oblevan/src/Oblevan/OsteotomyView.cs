/*
 * Sets up the first screen of the operate tab: it holds the Inspector references for panels,
 * buttons, drag handles, readouts, materials and per-bone state, and turns loaded DMesh data into
 * interactive bone objects. SetupMeshes is the entry point. It clears earlier state and files
 * every axis and point by name. For each mesh it finds a main axis, moves the vertices into a
 * local frame centred on the bone, and builds the scene objects, materials and native DMeshLibrary
 * meshes. It fills the meshObjects and osteotomyStates arrays in step, so one index addresses the
 * same bone in both, and the selected-bone properties and IsAnyOsteotomyStarted read those arrays.
 * SetSawOptionsPanelVisible and SetVisible switch groups of UI on and off.
 */
using Oblevan.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Oblevan
{
    /// <summary>
    /// This is the parent object to everything in the first screen of the operate tab.
    /// The following script controlls the intialization of all the osteotomy tools.
    /// </summary>
    public partial class OsteotomyView : MonoBehaviour, ITabView
    {
        [Header("General UI Elements")]

        [SerializeField]
        private PanelBox osteotomyControlsPanel;

        [SerializeField]
        private PanelBox sawOptionsPanel;

        [SerializeField]
        private GameObject boneGroup;

        [SerializeField]
        private GameObject sawGroup;

        [SerializeField]
        private GameObject cutGroup;

        [SerializeField]
        private TreeView boneObjectsTreeView;

        [SerializeField]
        private TextMeshProUGUI measurementsOverlay;

        [SerializeField]
        private GameObject osteotomyExitPanel;

        [SerializeField]
        private Button saveStlsButton;

        [SerializeField]
        private Button saveCsvButton;

        [Header("Buttons")]

        [SerializeField]
        private Button changeModelsButton;

        [SerializeField]
        private Button freeLookButton;

        [SerializeField]
        private Button selectBoneButton;

        [SerializeField]
        private Button resetOsteotomyStateButton;

        [SerializeField]
        private Button changeAxisButton;

        [SerializeField]
        private Button positionBoneButton;

        [SerializeField]
        private Button attachBonesButton;

        [SerializeField]
        private Button rotateBoneButton;

        [SerializeField]
        private Button resetBoneButton;

        [SerializeField]
        private Button sawPlacementButton;

        [SerializeField]
        private Button changeSideButton;

        [SerializeField]
        private Button moveSawButton;

        [SerializeField]
        private Button rotateSawButton;

        [SerializeField]
        private Button editOpeningButton;

        [SerializeField]
        private Button moveSplitMeshButton;

        /// <summary>
        /// Only the selected colours are set in the Inspector; buttonDefaultColors below is not
        /// serialized.
        /// </summary>
        [SerializeField]
        private ColorBlock buttonSelectedColors;
        private ColorBlock buttonDefaultColors;

        [Header("Button and Control Group Disablers")]

        [SerializeField]
        private GameObject resetOsteotomyStateButtonDisabler;

        [SerializeField]
        private GameObject boneGroupDisabler;

        [SerializeField]
        private GameObject sawGroupDisabler;

        [SerializeField]
        private GameObject sawControlsGroupDisabler;

        [SerializeField]
        private GameObject excisionGroupDisabler;

        [SerializeField]
        private GameObject osteotomyPanelDisabler;

        [Header("Controls")]

        [SerializeField]
        private BillboardButton sawHorizontalHandle;

        [SerializeField]
        private BillboardButton sawVerticalHandle;

        [SerializeField]
        private BillboardButton sawDepthHandle;

        [SerializeField]
        private BillboardButton boneParentVerticalHandle;

        [SerializeField]
        private BillboardButton boneParentHorizontalHandle;

        [SerializeField]
        private BillboardButton boneParentDepthHandle;

        [SerializeField]
        private WorldButton boneRotationVerticalHandle;

        [SerializeField]
        private WorldButton boneRotationHorizontalHandle;

        [SerializeField]
        private WorldButton boneRotationDepthHandle;

        [SerializeField]
        private WorldButton sawRotationVerticalHandle;

        [SerializeField]
        private WorldButton sawRotationHorizontalHandle;

        [SerializeField]
        private WorldButton sawRotationDepthHandle;

        /// <summary>
        /// The cut opening, pan and roll handles are WorldButtons, like the rotation handles, while
        /// the move handles are BillboardButtons.
        /// </summary>
        [SerializeField]
        private WorldButton cutOpeningHandle; // cut opening spans X axis

        [SerializeField]
        private WorldButton cutPanHandle; // cut pan spans Y axis

        [SerializeField]
        private WorldButton cutRollHandle; // cut roll spans Z axis

        [SerializeField]
        private BillboardButton splitMeshVerticalHandle;

        [SerializeField]
        private BillboardButton splitMeshHorizontalHandle;

        [SerializeField]
        private BillboardButton splitMeshDepthHandle;

        [Header("Bone Information")]

        [SerializeField]
        private TextMeshProUGUI boneXText;

        [SerializeField]
        private TextMeshProUGUI boneYText;

        [SerializeField]
        private TextMeshProUGUI boneZText;

        [SerializeField]
        private TextMeshProUGUI boneTiltText;

        [SerializeField]
        private TextMeshProUGUI bonePanText;

        [SerializeField]
        private TextMeshProUGUI boneRollText;

        [Header("Saw Options")]

        [SerializeField]
        private Slider virtualSawWidthSlider;

        [SerializeField]
        private Slider virtualSawThicknessSlider;

        [Header("Saw Information")]
        [SerializeField]
        private TextMeshProUGUI distanceFromAxisStartValueText;
        [SerializeField]
        private TextMeshProUGUI distanceFromAxisEndValueText;
        [SerializeField]
        private TextMeshProUGUI tiltValueText;
        [SerializeField]
        private TextMeshProUGUI rollValueText;
        [SerializeField]
        private TextMeshProUGUI depthValueText;
        [SerializeField]
        private TextMeshProUGUI sawTiltText;
        [SerializeField]
        private TextMeshProUGUI sawPanText;
        [SerializeField]
        private TextMeshProUGUI sawRollText;

        [Header("Cut Information")]
        [SerializeField]
        private TextMeshProUGUI openingTiltAngleText;
        [SerializeField]
        private TextMeshProUGUI openingPanAngleText;
        [SerializeField]
        private TextMeshProUGUI openingRollAngleText;
        [SerializeField]
        private TextMeshProUGUI cutXText; // opening
        [SerializeField]
        private TextMeshProUGUI cutYText; // pan
        [SerializeField]
        private TextMeshProUGUI cutZText; // roll
        [SerializeField]
        private TextMeshProUGUI wedgeValueText;
        [SerializeField]
        private TextMeshProUGUI wedgeAngleText;

        [Header("Measurement Tool")]
        [SerializeField]
        private GameObject measurementTool;

        [SerializeField]
        private GameObject measurementToolCanvas;

        [SerializeField]
        private Button measureLengthButton;

        [SerializeField]
        private Button measureAngleButton;

        [SerializeField]
        private GameObject cameraControlsForOsteotomy;

        [SerializeField]
        private GameObject canvasAngleMeasurementTool;

        [SerializeField]
        private MeasurementTool measurementToolForOsteotomy;

        // Text in canvasAngleMeasurementTool
        [SerializeField]
        private TextMeshProUGUI typeOfValueTmPro;

        [Header("Saw")]
        // Plane Position Speed
        [SerializeField]
        private float angleMoveSpeed;

        [SerializeField]
        private float planeMoveSpeed;

        [SerializeField]
        private float cutOpeningMoveSpeed;

        [SerializeField]
        private bool useBetterNormalBehaviour;
        public Action<ModelType> GetMeshes;

        public bool correctedMeshesChanged;
        /// <summary>
        /// The fields below hold runtime state and are not serialized.
        /// </summary>
        private VirtualSaw virtualSawObject;
        private Mesh virtualSawMesh;
        /// <summary>
        /// Per-axis drag flags for the saw, cut, bone-parent and split-mesh handles.
        /// </summary>
        private bool moveSawHorizontal;
        private bool moveSawVertical;
        private bool moveSawDepth;
        private bool rotateCutOpening;
        private bool rotateCutPan;
        private bool rotateCutRoll;
        private bool moveBoneParentVertical;
        private bool moveBoneParentHorizontal;
        private bool moveBoneParentDepth;
        private bool moveSplitMeshVertical;
        private bool moveSplitMeshHorizontal;
        private bool moveSplitMeshDepth;
        private OsteotomyAxis rotateBoneAxis;

        [Header("Meshes")]
        [SerializeField]
        private GameObject meshParent;
        private Mesh dicomSamplePlaneMeshSawVersion;
        private Mesh axisMesh;

        [Header("Materials")]
        [SerializeField]
        private Material boneMaterial0;
        [SerializeField]
        private Material boneMaterial1;
        [SerializeField]
        private Material boneMetalMaterial0;
        [SerializeField]
        private Material ghostMaterial;
        [SerializeField]
        private Material ghostMaterial2;
        [SerializeField]
        private Material attachedBoneMaterial;
        [SerializeField]
        private Material virtualSawMaterial;
        [SerializeField]
        private Material axisMaterial;
        private Material distalTipMaterial;
        private Material proximalEndMaterial;

        private MedicalImage<short> medicalImage;
        /// <summary>
        /// meshObjects and osteotomyStates are parallel arrays, one entry per input mesh in input
        /// order, both built by SetupMeshes.
        /// </summary>
        private BoneMeshObject[] meshObjects;
        private OsteotomyState[] osteotomyStates;
        private AnalysisData[] analysisData;
        /// <summary>
        /// Native handles returned by DMeshLibrary in SetupMeshes: one axis map, one options object
        /// parsed from options.json, and each bone's transformed mesh handle.
        /// </summary>
        private IntPtr axisMapPtr;
        private IntPtr optionsPtr;
        private IntPtr[] transformedMeshPtrs;
        private Oblevan.DMesh.Mesh[] dmeshMeshes;
        private Oblevan.DMesh.Axis[] dmeshAxes;
        private Oblevan.DMesh.Point[] dmeshPoints;
        private Dictionary<string, string> jsonFiles;
        private string bodyPart;
        private LeftOrRight laterality;
        private float measurementUpdateTimer;
        private AnalysisTemplate[] analysisTemplates;
        private string[] analysisTemplateNames;
        /// <summary>
        /// Checked by each bone's mouse-down handler; bone drags are only taken up while this is
        /// true.
        /// </summary>
        private bool isEditViewActive;
        private Vector3 lastMousePosition;
        private bool dragMouseOnBone;
        private bool hasCutChanged;

        [Header("Camera")]

        [SerializeField]
        private RectTransform viewTarget;

        [SerializeField]
        private Transform alignedTransform;

        private CameraController cameraController;

        // Controls
        private OsteotomyViewControls osteotomyViewControls;
        /// <summary>
        /// Set at the end of SetupMeshes to the centre of the image volume.
        /// </summary>
        private Vector3 cameraDefaultCenterPosition;

        //Internals State
        private OsteotomyMode osteotomyMode;

        /// <summary>
        /// Only the controls panel is reported; the saw options panel is shown and hidden through
        /// SetSawOptionsPanelVisible instead.
        /// </summary>
        public PanelBox[] GetPanels()
        {
            return new PanelBox[] { osteotomyControlsPanel };
        }

        /// <summary>
        /// Turns the whole GameObject on or off, which also stops its Unity callbacks while hidden.
        /// </summary>
        public void SetVisible(bool value)
        {
            gameObject.SetActive(value);
        }

        /// <summary>
        /// Shows or hides the saw options panel and its three groups. The bone group follows
        /// setVisible alone, but the saw and cut groups need both flags. For example, (true, false)
        /// shows the panel and bone group and hides the saw and cut groups. Any call with
        /// setVisible false hides all three.
        /// </summary>
        public void SetSawOptionsPanelVisible(bool setVisible, bool sawPlaced = true)
        {
            if (setVisible)
            {
                // Readouts are refreshed before the panel appears, so it does not first show stale
                // values.
                UpdateOsteotomyInformation();
            }

            boneGroup.SetActive(setVisible);
            sawGroup.SetActive(setVisible & sawPlaced);
            cutGroup.SetActive(setVisible & sawPlaced);
            sawOptionsPanel.SetVisible(setVisible);
            // The panel's layout is rebuilt at once so its size matches the groups just switched.
            LayoutRebuilder.ForceRebuildLayoutImmediate(sawOptionsPanel.GetComponent<RectTransform>());
            LayoutRebuilder.ForceRebuildLayoutImmediate(sawOptionsPanel.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Both properties index the parallel arrays with selectedIndex, so that index must lie
        /// within the mesh count set by SetupMeshes.
        /// </summary>
        private BoneMeshObject selectedMeshObject => this.meshObjects[this.selectedIndex];
        private OsteotomyState selectedOsteotomyState => this.osteotomyStates[this.selectedIndex];
        public int viewIndex { get; set; }

        /// <summary>
        /// Hands back measurementResults as it is, not a snapshot.
        /// </summary>
        public Dictionary<string, float> GetMeasurementValues()
        {
            return measurementResults;
        }

        /// <summary>
        /// False before SetupMeshes has run (null array), for an empty array, and when no bone has
        /// its saw positioned yet.
        /// </summary>
        public bool IsAnyOsteotomyStarted()
        {
            if (osteotomyStates != null)
            {
                foreach (OsteotomyState state in osteotomyStates)
                {
                    if (state.isSawPositioned)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds all bones from scratch. Axes are required, but points may be null. jsonFiles
        /// must contain an "options.json" entry, or the lookup below throws KeyNotFoundException.
        /// </summary>
        public void SetupMeshes(Oblevan.DMesh.Mesh[] dmeshMeshes, Oblevan.DMesh.Axis[] axes, Oblevan.DMesh.Point[] points, MedicalImage<short> image, Dictionary<string, string> jsonFiles, string bodyPart, LeftOrRight laterality)
        {
            // Clear runs first, so earlier data is dropped even if the method then returns early
            // for missing axes.
            this.Clear();
            this.medicalImage = image;

            // With no axes it only logs and returns, leaving no bones built, but the image has
            // already been stored.
            if (axes == null)
            {
                UnityEngine.Debug.LogError("No axes to initialize osteotomy tool from");
                return;
            }
            else
            {
                for (int i = 0; i < axes.Length; i++)
                {
                    // Axes are keyed by name, so two axes with the same name make Dictionary.Add
                    // throw ArgumentException; the same holds for points below.
                    this.measurementAxes.Add(axes[i].name, new Oblevan.DMesh.Axis(axes[i]));
                }
            }

            if (points != null)
            {
                for (int i = 0; i < points.Length; i++)
                {
                    this.measurementPoints.Add(points[i].name, new Oblevan.DMesh.Point(points[i]));
                }
            }

            // Temporary lists sized to the mesh count; they are copied into the fields only after
            // every bone is built.
            List<BoneMeshObject> meshObjects = new(dmeshMeshes.Length);
            List<OsteotomyState> osteotomyStates = new(dmeshMeshes.Length);

            this.dmeshAxes = axes;
            this.dmeshPoints = points;
            this.dmeshMeshes = dmeshMeshes;
            this.jsonFiles = jsonFiles;
            this.bodyPart = bodyPart;
            this.laterality = laterality;
            // One axis map and one options object are created per call, and the options are parsed
            // from the options.json text.
            this.axisMapPtr = DMeshLibrary.NewAxisMap();
            this.optionsPtr = DMeshLibrary.NewOptionsFromString(jsonFiles["options.json"]);
            this.transformedMeshPtrs = new IntPtr[dmeshMeshes.Length];
            // index is advanced once at the end of every iteration, so here it always equals i.
            for (int i = 0, index = 0; i < dmeshMeshes.Length; i++)
            {
                Mesh originalMesh = dmeshMeshes[i].ToUnityMesh();
                // The main axis is found by name: a mesh named "Tibia" uses the axis named
                // "Tibia_axis_0". If several match, the last one wins.
                string searchAxisName = originalMesh.name + "_axis_0";

                Axis axis = null;

                List<Oblevan.DMesh.Axis> axesOfMesh = new();
                List<Oblevan.DMesh.Axis> axesOfMeshTransformed = new();

                List<Oblevan.DMesh.Point> points0 = new();
                List<Oblevan.DMesh.Point> pointsTransformed0 = new();

                BoneMeshObject meshObject = new()
                {
                    name = originalMesh.name,
                    index = i
                };

                for (int j = 0; j < axes.Length; j++)
                {
                    if (string.Equals(axes[j].name, searchAxisName))
                    {
                        axis = axes[j].ToAxis();
                    }

                    // Every axis whose parent is this mesh is kept twice. The originals go to the
                    // transformed native mesh, and new Axis objects, later moved into the local
                    // frame, go to the normalized one.
                    if (string.Equals(axes[j].parent, originalMesh.name))
                    {
                        axesOfMesh.Add(axes[j]);
                        axesOfMeshTransformed.Add(new Oblevan.DMesh.Axis(axes[j]));
                    }
                }

                for (int j = 0; points != null && j < points.Length; j++)
                {
                    if (string.Equals(points[j].parent, originalMesh.name))
                    {
                        points0.Add(points[j]);
                        pointsTransformed0.Add(new Oblevan.DMesh.Point(points[j]));
                    }
                }

                // The identity rotation is kept for bones without a main axis, so their local
                // frame differs from world space only by the centroid offset.
                Quaternion normalization = Quaternion.Euler(0, 0, 0);

                if (axis != null)
                {
                    // LookRotation points local +Z along the main axis, using Vector3.up passed
                    // through MathUtility.UnityToDicom as the up hint.
                    normalization = Quaternion.LookRotation(axis.direction, MathUtility.UnityToDicom(Vector3.up));
                }

                Vector3 centerPosition = Vector3.zero;
                Vector3[] verts = originalMesh.vertices;
                Vector3[] normals = originalMesh.normals;
                Vector3 sumOfVerts = Vector3.zero;

                foreach (Vector3 vert in verts)
                {
                    sumOfVerts += vert;
                }

                // The centre is the mean of all vertices, not the bounds centre. For example,
                // vertices (0,0,0), (2,0,0) and (4,6,0) give (2,2,0). A mesh with no vertices
                // would divide zero by zero and give NaN.
                centerPosition = sumOfVerts / verts.Length;

                // The inverse of the centre-and-rotation matrix maps world points into the bone's
                // local frame. With identity rotation and centre (2,2,0), vertex (4,6,0) becomes
                // (2,4,0).
                Matrix4x4 normalizedTransform = Matrix4x4.TRS(centerPosition, normalization, Vector3.one).inverse;

                for (int j = 0; j < verts.Length; j++)
                {
                    verts[j] = normalizedTransform.MultiplyPoint(verts[j]);
                    // MultiplyVector leaves out the translation, so normals are only rotated and
                    // then renormalized.
                    normals[j] = normalizedTransform.MultiplyVector(normals[j]).normalized;
                }

                originalMesh.vertices = verts;
                originalMesh.normals = normals;
                // Bounds must be recomputed because every vertex has moved.
                originalMesh.RecalculateBounds();
                originalMesh.RecalculateNormals();
                originalMesh.RecalculateTangents();
                originalMesh.RecalculateUVDistributionMetrics(0.000000001f);

                if (axis != null)
                {
                    // The main axis end points are moved into the same local frame, so they line
                    // up with the moved vertices.
                    axis.start = normalizedTransform.MultiplyPoint(axis.start);
                    axis.end = normalizedTransform.MultiplyPoint(axis.end);
                }

                foreach (Oblevan.DMesh.Axis ax in axesOfMeshTransformed)
                {
                    // Each copied axis, and each copied point below, is first passed through
                    // FlipHandednessXY and then through the local-frame matrix. The axes in
                    // axesOfMesh and the input points are not changed.
                    ax.FlipHandednessXY();
                    ax.start = normalizedTransform.MultiplyPoint(ax.start);
                    ax.end = normalizedTransform.MultiplyPoint(ax.end);
                }

                foreach (Oblevan.DMesh.Point pt in pointsTransformed0)
                {
                    pt.FlipHandednessXY();
                    pt.point = normalizedTransform.MultiplyPoint(pt.point);
                }

                // The world-to-local matrix is stored with the bone.
                meshObject.normalizedTransform = normalizedTransform;

                // Spawn Click Emitter
                GameObject clickEmitter = new("Bone Click Emitter");
                // The click collider uses the full normalized mesh and is disabled later in this
                // block, so it does not catch clicks from the start.
                MeshCollider boneCollider = clickEmitter.AddComponent<MeshCollider>();
                boneCollider.sharedMesh = originalMesh;
                BoneClickEmitter boneClickEmitter = clickEmitter.AddComponent<BoneClickEmitter>();

                {
                    // boneIndex records this bone's slot in meshObjects and osteotomyStates.
                    int index1 = index;
                    boneClickEmitter.boneIndex = index1;
                    // A press on a bone only acts in the edit view and in InitialSawPosition mode.
                    // It then disables osteotomyViewControls and sets dragMouseOnBone; in any
                    // other mode the press is ignored.
                    boneClickEmitter.onMouseDown = () =>
                    {
                        if (this.isEditViewActive)
                        {
                            if (this.osteotomyMode == OsteotomyView.OsteotomyMode.InitialSawPosition)
                            {
                                this.osteotomyViewControls.Disable();
                                this.dragMouseOnBone = true;
                            }
                        }
                    };
                    boneClickEmitter.onClickRelease = OnBoneClicked;

                    meshObject.meshWithNormalizedPosition = originalMesh;
                    // Instantiate copies the mesh, so split half 0 starts as the whole bone while
                    // half 1 starts empty. MarkDynamic marks both for frequent updates.
                    meshObject.splitMesh0 = Instantiate(originalMesh);
                    meshObject.splitMesh0.name = "Split Mesh 0";
                    meshObject.splitMesh0.MarkDynamic();

                    meshObject.splitMesh1 = new Mesh();
                    meshObject.splitMesh1.name = "Split Mesh 1";
                    meshObject.splitMesh1.MarkDynamic();

                    meshObject.centerPosition = centerPosition;

                    // Meshes whose name contains "Metal" use the metal material for both halves.
                    // Each bone gets its own material instances, so changing one bone's material
                    // leaves the others alone.
                    meshObject.boneMaterial0 = originalMesh.name.Contains("Metal") ? Instantiate(boneMetalMaterial0) : Instantiate(boneMaterial0);
                    meshObject.boneMaterial1 = originalMesh.name.Contains("Metal") ? Instantiate(boneMetalMaterial0) : Instantiate(boneMaterial1);

                    // Stencil values start at 1: bones 0, 1 and 2 write 1, 2 and 3. Metal meshes
                    // get no stencil value.
                    int newStencilBufferIndex = index + 1;

                    if (!originalMesh.name.Contains("Metal"))
                    {
                        meshObject.boneMaterial0.SetInt("_StencilWrite", newStencilBufferIndex);
                        meshObject.boneMaterial1.SetInt("_StencilWrite", newStencilBufferIndex);
                    }

                    meshObject.collider = boneCollider;
                    meshObject.collider.enabled = false;

                    // The hierarchy is: a root named after the mesh, placed under meshParent, then
                    // "Orthonormalized Objects", which holds the click emitter and both split
                    // halves.
                    GameObject split0 = new("Split Mesh 0");
                    GameObject split1 = new("Split Mesh 1");
                    GameObject orthoObjs = new("Orthonormalized Objects");

                    meshObject.gameObject = new GameObject(originalMesh.name);
                    meshObject.gameObject.transform.parent = this.meshParent.transform;

                    orthoObjs.transform.parent = meshObject.gameObject.transform;
                    clickEmitter.transform.parent = orthoObjs.transform;
                    split0.transform.parent = orthoObjs.transform;
                    split1.transform.parent = orthoObjs.transform;

                    split0.AddComponent<MeshRenderer>();
                    split0.AddComponent<MeshFilter>();
                    split0.AddComponent<MeshCollider>();
                    split0.GetComponent<MeshFilter>().sharedMesh = meshObject.splitMesh0;
                    split0.GetComponent<MeshRenderer>().material = meshObject.boneMaterial0;

                    split1.AddComponent<MeshRenderer>();
                    split1.AddComponent<MeshFilter>();
                    split1.AddComponent<MeshCollider>();
                    split1.GetComponent<MeshFilter>().sharedMesh = meshObject.splitMesh1;
                    // Both halves start with boneMaterial0.
                    split1.GetComponent<MeshRenderer>().material = meshObject.boneMaterial0;

                    meshObject.meshObject0 = split0;
                    meshObject.meshObject1 = split1;
                    meshObject.parentObject = orthoObjs;

                    // The root takes the rotation and centre that the inverse matrix took out of
                    // the vertices, so local-frame meshes appear at their original world place.
                    meshObject.gameObject.transform.rotation = normalization;
                    meshObject.gameObject.transform.position = centerPosition;
                    split0.transform.localPosition = Vector3.zero;
                    split1.transform.localPosition = Vector3.zero;

                    if (axis != null)
                    {
                        // Three separate red axis displays are built from new Axis objects for the
                        // whole bone and the two split halves. The distal tip is placed at the
                        // axis start and the proximal end at the axis end. All five displays start
                        // hidden.
                        meshObject.mainAxis = AxisUtility.BuildLocalAxisDisplay(new Axis(axis), orthoObjs.transform, Color.red, orthoObjs.transform.right);
                        meshObject.splitAxis0 = AxisUtility.BuildLocalAxisDisplay(new Axis(axis) { name = "Split Axis 0" }, orthoObjs.transform, Color.red, orthoObjs.transform.right);
                        meshObject.splitAxis1 = AxisUtility.BuildLocalAxisDisplay(new Axis(axis) { name = "Split Axis 1" }, orthoObjs.transform, Color.red, orthoObjs.transform.right);
                        meshObject.distalTip = new PointDisplaySlot(new Point(), orthoObjs.transform, distalTipMaterial);
                        meshObject.proximalEnd = new PointDisplaySlot(new Point(), orthoObjs.transform, proximalEndMaterial);

                        meshObject.distalTip.Move(meshObject.PointToWorldSpace(axis.start));
                        meshObject.proximalEnd.Move(meshObject.PointToWorldSpace(axis.end));

                        meshObject.mainAxis.SetVisible(false);
                        meshObject.splitAxis0.SetVisible(false);
                        meshObject.splitAxis1.SetVisible(false);
                        meshObject.distalTip.SetVisible(false);
                        meshObject.proximalEnd.SetVisible(false);
                    }
                    else
                    {
                        // This branch runs only without a main axis, so such bones are always
                        // marked static.
                        meshObject.isStatic = axis == null;
                    }
                    meshObject.isVisible = true;

                    // Two native meshes are made per bone. meshPtr gets the local-frame vertices
                    // plus the moved axes and points, and transformedMeshPtr gets the input
                    // vertices plus the unchanged axes and points. Both get the same regions,
                    // name, body part, laterality, model state and landmarks.
                    meshObject.meshPtr = DMeshLibrary.NewTriangleMesh(
                        meshObject.meshWithNormalizedPosition.vertices,
                        meshObject.meshWithNormalizedPosition.triangles,
                        dmeshMeshes[i].regions
                        );

                    meshObject.transformedMeshPtr = DMeshLibrary.NewTriangleMesh(
                        dmeshMeshes[i].vertices,
                        dmeshMeshes[i].triangles,
                        dmeshMeshes[i].regions
                        );

                    // The native split meshes start empty.
                    meshObject.splitMesh0Ptr = DMeshLibrary.NewTriangleMesh();
                    meshObject.splitMesh1Ptr = DMeshLibrary.NewTriangleMesh();

                    DMeshLibrary.SetMeshName(meshObject.meshPtr, meshObject.name);
                    DMeshLibrary.SetMeshBodyPart(meshObject.meshPtr, bodyPart);
                    DMeshLibrary.SetMeshLaterality(meshObject.meshPtr, laterality);
                    DMeshLibrary.SetMeshModelState(meshObject.meshPtr, dmeshMeshes[i].modelState);

                    DMeshLibrary.SetMeshName(meshObject.transformedMeshPtr, meshObject.name);
                    DMeshLibrary.SetMeshBodyPart(meshObject.transformedMeshPtr, bodyPart);
                    DMeshLibrary.SetMeshLaterality(meshObject.transformedMeshPtr, laterality);
                    DMeshLibrary.SetMeshModelState(meshObject.transformedMeshPtr, dmeshMeshes[i].modelState);
                    if (dmeshMeshes[i].landmarks != null)
                    {
                        for (int landmarkIndex = 0; landmarkIndex < dmeshMeshes[i].landmarks.Length; landmarkIndex++)
                        {
                            DMeshLibrary.AddMeshLandmark(meshObject.meshPtr, dmeshMeshes[i].landmarks[landmarkIndex]);
                            DMeshLibrary.AddMeshLandmark(meshObject.transformedMeshPtr, dmeshMeshes[i].landmarks[landmarkIndex]);
                        }
                    }

                    // axesOfMesh and axesOfMeshTransformed were filled together, so one index
                    // addresses matching axes in both; the same holds for the two point lists.
                    for (int j = 0; j < axesOfMesh.Count; j++)
                    {
                        DMeshLibrary.AddMeshAxis(meshObject.meshPtr, axesOfMeshTransformed[j]); // add normalized axes
                        DMeshLibrary.AddMeshAxis(meshObject.transformedMeshPtr, axesOfMesh[j]);
                    }

                    for (int j = 0; j < points0.Count; j++)
                    {
                        DMeshLibrary.AddMeshPoint(meshObject.meshPtr, pointsTransformed0[j]); // add normalized points
                        DMeshLibrary.AddMeshPoint(meshObject.transformedMeshPtr, points0[j]);
                    }

                    // One default state per bone keeps osteotomyStates the same length and order
                    // as meshObjects.
                    osteotomyStates.Add(new OsteotomyState());

                    meshObjects.Add(meshObject);
                    this.transformedMeshPtrs[i] = meshObject.transformedMeshPtr;

                    index++;

                    // meshObject is declared inside the loop, so each tree entry's toggle flips
                    // only its own bone's visibility. The toggle's argument is ignored and the
                    // flag is simply inverted.
                    this.boneObjectsTreeView.AddItem(originalMesh.name, ItemType.AnalyzedObject, name => StringUtility.FormatDMeshName(name), true).VisibilityToggled += (a) =>
                    {
                        meshObject.isVisible = !meshObject.isVisible;
                    }; ;
                };

            }

            // The fields are replaced only after every mesh has been processed.
            this.meshObjects = meshObjects.ToArray();
            this.osteotomyStates = osteotomyStates.ToArray();

            // The default camera centre is half the physical size of the volume on each axis:
            // voxel count times voxel size times 0.5. For example, 512 voxels of size 0.5 gives
            // 128.
            this.cameraDefaultCenterPosition = new Vector3(
                image.voxelDimensions.x * image.voxelSize.x * 0.5f,
                image.voxelDimensions.y * image.voxelSize.y * 0.5f,
                image.voxelDimensions.z * image.voxelSize.z * 0.5f
           );
        }
    }
}
