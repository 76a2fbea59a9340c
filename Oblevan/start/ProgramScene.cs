using System.Linq;
using System.Reflection;
using Oblevan.UI;
using TMPro;
using UI.Tables;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Oblevan
{
    /// <summary>
    /// The program scenes, AnkleProgram and WristProgram, as their scene files would hold them: the flow
    /// controller with its views, each view with the controls and camera controllers beside it, the helper
    /// skeleton of the body part, and the values of the anatomy. The two scenes differ in their values only.
    /// References left empty here are filled by the player (an instance of the prefab named for the type, else
    /// the scene's one object of the type, else a new child).
    /// </summary>
    public static class ProgramScene
    {
        public const string Ankle = "AnkleProgram", Wrist = "WristProgram";

        /// <summary>The CT image types that the data browser lists (as the decoder's DicomReader.cs).</summary>
        static readonly ImageType[] ctImages =
        {
            new ImageType { Name = "CT Image Storage", SOPClassUID = "1.2.840.10008.5.1.4.1.1.2" },
            new ImageType { Name = "Enhanced CT Image Storage", SOPClassUID = "1.2.840.10008.5.1.4.1.1.2.1" },
            new ImageType { Name = "Legacy Converted Enhanced CT Image Storage", SOPClassUID = "1.2.840.10008.5.1.4.1.1.2.2" },
        };

        /// <summary>
        /// The ankle's values: default HU, recommended voxel size and the helper skeleton's bones ("name abbreviation"),
        /// in the order of the segmentation regions, named as DebugUtility's tables (and the analyzer) name them.
        /// </summary>
        public static void BuildAnkle(ProductInformation product) => Build(product, ProductName.OrthoAnkle, "Ankle", 300, new Vector3(0.5f, 0.5f, 1f),
            "tibia TIB", "fibula FIB", "talus TAL", "calcaneus CAL", "navicular NAV", "cuboid CUB", "medial_cuneiform MCU",
            "intermediate_cuneiform ICU", "lateral_cuneiform LCU", "metatarsal_1 MT1", "metatarsal_2 MT2", "metatarsal_3 MT3",
            "metatarsal_4 MT4", "metatarsal_5 MT5");

        public static void BuildWrist(ProductInformation product) => Build(product, ProductName.OrthoWrist, "Wrist", 250, new Vector3(0.4f, 0.4f, 0.6f),
            "radius RAD", "ulna ULN", "scaphoid SCA", "lunate LUN", "triquetrum TRI", "pisiform PIS", "hamate HAM", "capitate CAP",
            "trapezoid TPD", "trapezium TPM", "metacarpal_1 MC1", "metacarpal_2 MC2", "metacarpal_3 MC3", "metacarpal_4 MC4", "metacarpal_5 MC5");

        static void Build(ProductInformation product, ProductName productName, string bodyPart, short defaultHU, Vector3 recommendedVoxelSize, params string[] bones)
        {
            Player.Root<ProductManager>("ProductManager").productInformation = product;
            Player.Root<ThreadSyncUtility>("ThreadSyncUtility");
            Player.Root<PathUtility>("PathUtility");
            Player.Root<AxisUtility>("AxisUtility");
            Player.Root<EventSystem>("EventSystem");
            Canvas canvas = Player.Root<Canvas>("Canvas");
            Launcher.Overlays(canvas);
            Player.InstancesOf(PanelBox());
            // The slice viewer shows its slice as a sprite on the target (under a parent that the viewer puts before
            // its camera), whose collider takes the clicks; its orthographic camera draws into the view target's rect.
            DicomImageInteractions interactions = Player.Prefab<DicomImageInteractions>("DicomImageViewer");
            DicomImageViewer viewer = interactions.gameObject.AddComponent<DicomImageViewer>();
            SpriteRenderer sprite = Player.Child<SpriteRenderer>(Player.Child<Transform>(viewer, "image"), "target");
            Player.Set(viewer, "target", sprite.gameObject.AddComponent<BoxCollider2D>().gameObject);
            Player.Set(interactions, "dicomImageTargetTransform", sprite.transform);
            Camera sliceCamera = Player.Child<Camera>(viewer, "dicomCamera");
            sliceCamera.orthographic = true;
            Player.Set(viewer, "dicomCamera", sliceCamera);
            Player.Set(interactions, "dicomCamera", sliceCamera);
            Player.Set(viewer, "viewTarget", Player.Child<RawImage>(viewer, "viewTarget").rectTransform);
            // The side notations wake with the scene; the slice plane controller enables them once it has a plane.
            SlicePlaneSideNotation notation = Player.Prefab<Canvas>("SideNotations").gameObject.AddComponent<SlicePlaneSideNotation>();
            notation.enabled = false;
            Player.InstancesOf(notation);
            Player.InstancesOf(Dropdown());
            // A tree view's item: its divider line is an image.
            TreeItem treeItem = Player.Prefab<TreeItem>("TreeItem");
            Player.Set(treeItem, "divider", Player.Child<Image>(treeItem, "divider").gameObject);
            Player.InstancesOf(treeItem);
            Player.InstancesOf(Shaded(Player.Prefab<Cursor3D>("Cursor3D")));
            Player.InstancesOf(Shaded(Player.Prefab<AdvancedContour>("AdvancedContour")));
            // A segmentation label is a world-space canvas with its 3D text.
            Canvas label = Player.Prefab<Canvas>("SegmentationLabel");
            label.renderMode = RenderMode.WorldSpace;
            Player.Child<TextMeshPro>(label, "Text");
            Player.InstancesOf(label.gameObject.AddComponent<SegmentationLabel>());

            FlowController flow = Player.Child<FlowController>(canvas, "FlowController");
            Player.Set(flow, "bodyPart", bodyPart);
            Player.Set(flow, "productName", productName);
            Player.Set(flow, "programName", "Oblevan " + bodyPart);
            Player.Set(flow, "executableName", "Oblevan");
            Player.Set(flow, "caseFileExtension", "." + bodyPart.ToLowerInvariant());
            Player.Set(flow, "analysisTemplateNames", new[] { bodyPart + "Analysis.json" });
            Player.Set(flow, "projectionTemplatePath", "Templates/" + bodyPart + "Projections.json");
            Player.Set(flow, "remoteSolverDir", "solvers");
            Player.Set(flow, "remoteSolverDirInternal", "solvers-internal");
            Player.Set(flow, "solverName", "Solver.exe");

            MedicalDataBrowser browser = Player.Child<MedicalDataBrowser>(canvas, "MedicalDataBrowser");
            browser.defaultHU = defaultHU;
            browser.recommendedVoxelSize = recommendedVoxelSize;
            Player.Set(browser, "supportedImageTypes", ctImages);
            Button load = Player.Child<Button>(browser, "loadButton");
            Player.Set(browser, "loadButton", load);
            Player.Set(browser, "loadButtonDisabler", Launcher.Cover(load));
            // The tables lie in the browser's layout, which sizes them.
            foreach (string table in new[] { "patientEntryTable", "studyEntryTable", "seriesEntryTable" })
                Player.Set(browser, table, Player.Child<LayoutElement>(browser, table).gameObject.AddComponent<TableLayout>());

            RectTransform tabs = Player.Child<RectTransform>(canvas, "Tabs");
            UIManager ui = Player.Child<UIManager>(canvas, "UIManager");
            Player.Set(ui, "tabPanel", tabs.gameObject);
            // Each view with the controls and camera controllers that it finds beside it.
            foreach (var (field, title, types) in new[] {
                ("mainView", "3D View", new[] { typeof(Main3DView), typeof(CameraController), typeof(Main3DViewControls) }),
                ("resultsView", "Results", new[] { typeof(ResultsView), typeof(ResultsViewControls), typeof(CameraController), typeof(CameraController) }),
                ("manualCorrectionView", "Correction", new[] { typeof(ManualCorrectionView), typeof(CameraController), typeof(ViewerViewControls) }),
                ("osteotomyView", "Osteotomy", new[] { typeof(OsteotomyView), typeof(CameraController), typeof(OsteotomyViewControls) }),
                ("helpView", "Help", new[] { typeof(HelpView) }),
                ("settingsView", "Settings", new[] { typeof(SettingsView) }) })
            {
                GameObject view = Player.Child<RectTransform>(canvas, field).gameObject;
                foreach (System.Type type in types)
                    view.AddComponent(type);
                Player.Set(flow, field, view.GetComponent(types[0]));
                // The 3D scene that the view's cameras look at lies outside the UI.
                foreach (string aligned in new[] { "alignedTransform", "alignedTransformOrientator" })
                    if (types.Length > 1 && (aligned == "alignedTransform" || field == "resultsView"))
                        Player.Set(view.GetComponent(types[0]), aligned, Player.Root<Transform>(field + "World"));
                TabButton tab = Player.Child<TabButton>(tabs, field + "Tab");
                tab.GetComponentInChildren<TextMeshProUGUI>().text = title;
                Player.Set(tab, "_view", view);
            }
            // The correction tab's slice viewers side by side, with the brush size slider they share; an event trigger
            // on each view target tells the viewer's interactions when the pointer enters and leaves it.
            Transform correction = canvas.transform.Find("manualCorrectionView");
            Slider brushSize = Player.Child<Slider>(correction, "brushSizeSlider");
            brushSize.minValue = 1;
            brushSize.maxValue = 9;
            brushSize.wholeNumbers = true;
            // The tool toggles are a group: one tool at a time.
            ToggleGroup tools = Player.Child<ToggleGroup>(correction, "interactionTypeToggleGroup");
            Player.Set(correction.GetComponent<ManualCorrectionView>(), "interactionTypeToggleGroup", tools);
            foreach (string tool in new[] { "smartTool", "brush", "eraser", "move", "label", "zoom" })
            {
                Toggle toggle = Player.Child<Toggle>(tools, tool + "Toggle");
                toggle.group = tools;
                Player.Set(correction.GetComponent<ManualCorrectionView>(), tool + "Toggle", toggle);
            }
            // The new annotation menu holds the name field and its create and cancel buttons.
            RectTransform newAnnotation = Player.Child<RectTransform>(correction, "newAnnotationMenu");
            Player.Set(correction.GetComponent<ManualCorrectionView>(), "newAnnotationMenu", newAnnotation.gameObject);
            Player.Set(correction.GetComponent<ManualCorrectionView>(), "newAnnotationNameInputField", Player.Child<TMP_InputField>(newAnnotation, "newAnnotationNameInputField"));
            foreach (var (field, text) in new[] { ("createButton", "Create"), ("cancelButton", "Cancel") })
                Player.Set(correction.GetComponent<ManualCorrectionView>(), field, Launcher.Button(newAnnotation.gameObject, field, text));
            foreach (var (plane, x) in new[] { (DicomImageViewer.CutPlane.Axial, 120), (DicomImageViewer.CutPlane.Coronal, 350), (DicomImageViewer.CutPlane.Sagittal, 580) })
            {
                DicomImageViewer view = Object.Instantiate(viewer, correction);
                view.name = plane.ToString().ToLowerInvariant() + "View";
                Player.Set(view, "selectedPlane", plane);
                Player.Set(view.GetComponent<DicomImageInteractions>(), "brushSizeSlider", brushSize);
                Player.Set(correction.GetComponent<ManualCorrectionView>(), view.name, view);
                RectTransform target = view.transform.Find("viewTarget").GetComponent<RectTransform>();
                target.localPosition = new Vector3(x, 360);
                target.sizeDelta = new Vector2(200, 200);
                EventTrigger trigger = target.gameObject.AddComponent<EventTrigger>();
                foreach (var (type, call) in new (EventTriggerType, UnityEngine.Events.UnityAction<BaseEventData>)[] {
                    (EventTriggerType.PointerEnter, _ => view.GetComponent<DicomImageInteractions>().OnPointerEnter()),
                    (EventTriggerType.PointerExit, _ => view.GetComponent<DicomImageInteractions>().OnPointerExit()) })
                {
                    var entry = new EventTrigger.Entry { eventID = type };
                    entry.callback.AddListener(call);
                    trigger.triggers.Add(entry);
                }
            }
            // The help tab's internal panels (shown in internal builds only) hold their buttons.
            HelpView help = canvas.transform.Find("helpView").GetComponent<HelpView>();
            foreach (string part in new[] { "saveWorkFolder", "saveSegmentedLabelMap" })
            {
                RectTransform panel = Player.Child<RectTransform>(help, part + "Panel");
                Player.Set(help, part + "Panel", panel.gameObject);
                Player.Set(help, part + "Button", Player.Child<Button>(panel, part + "Button"));
            }
            // The results tab makes its tables from a three-column table; its Full/Selective switches are toggle pairs.
            ResultsView results = canvas.transform.Find("resultsView").GetComponent<ResultsView>();
            TableLayout resultTable = Player.Prefab<TableLayout>("ResultTable");
            resultTable.ColumnWidths.AddRange(new float[] { 0, 0, 0 });
            Player.Set(results, "resultTablePrefab", resultTable.gameObject);
            foreach (string panel in new[] { "measurements", "projections" })
            {
                ToggleGroup types = Player.Child<ToggleGroup>(results, panel + "ProjectionTypeToggles");
                Player.Set(results, panel + "ProjectionTypeToggles", types.gameObject);
                foreach (string type in new[] { "Full", "Selective" })
                    Player.Child<Toggle>(types, panel + type + "Toggle").group = types;
                Player.Set(results, panel + "FullToggle", types.transform.Find(panel + "FullToggle").GetComponent<Toggle>());
            }
            // The 3D and osteotomy tabs' views cover the screen (layout is not computed), and the views' cameras zoom to a 90° field of view.
            Transform main = canvas.transform.Find("mainView");
            RectTransform viewTarget = Player.Child<RectTransform>(main, "viewTarget");
            viewTarget.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f);
            viewTarget.sizeDelta = new Vector2(Screen.width, Screen.height);
            Player.Set(main.GetComponent<Main3DView>(), "_viewTarget", viewTarget);
            // The bone threshold slider spans the CT range until an image's bounds narrow it.
            Slider threshold = Player.Child<Slider>(main, "boneThresholdSlider");
            threshold.minValue = -1024;
            threshold.maxValue = 3071;
            Player.Set(main.GetComponent<Main3DView>(), "boneThresholdSlider", threshold);
            // The slice plane is a shaded plane that shows the slice texture.
            SlicePlaneController slicePlane = Player.Child<SlicePlaneController>(main, "slicePlaneController");
            Player.Set(slicePlane, "_planeTransform", Shaded(Player.Child<MeshFilter>(slicePlane, "plane")).transform);
            Player.Set(main.GetComponent<Main3DView>(), "slicePlaneController", slicePlane);
            // The analyzer's buttons, each with its disabling cover: stopping is covered until the analyzer runs.
            foreach (string field in new[] { "runSolverButton", "stopSolverButton" })
            {
                GameObject cover = Launcher.Cover(Player.Child<Button>(main, field));
                Player.Set(main.GetComponent<Main3DView>(), field, cover.transform.parent.GetComponent<Button>());
                Player.Set(main.GetComponent<Main3DView>(), field + "Disabler", field == "runSolverButton" ? Hidden(cover) : cover);
            }
            // The analyzer's message badge shows each count in its group's text.
            AnalysisMessageViewer messages = Player.Child<AnalysisMessageViewer>(main, "analysisMessageViewer");
            foreach (string group in new[] { "errorCountGroup", "warningCountGroup" })
                Player.Set(messages, group, Player.Child<TextMeshProUGUI>(Player.Child<RectTransform>(messages, group), "Count").transform.parent.gameObject);
            Player.Set(main.GetComponent<Main3DView>(), "analysisMessageViewer", messages);
            // The osteotomy tab's 3D handles take the mouse through their colliders: the arrows (billboards facing the
            // view's camera) are small boxes, the rings flat discs twice as wide as the bone they are scaled to.
            OsteotomyView osteotomy = canvas.transform.Find("osteotomyView").GetComponent<OsteotomyView>();
            Camera osteotomyCamera = Player.Child<Camera>(osteotomy, "camera");
            Player.Set(osteotomy.GetComponent<CameraController>(), "camera", osteotomyCamera);
            foreach (FieldInfo field in typeof(OsteotomyView).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.Name.EndsWith("Handle")))
            {
                BoxCollider handle = Player.Child<BoxCollider>(osteotomy, field.Name);
                Component button = handle.gameObject.AddComponent(field.FieldType);
                handle.size = button is BillboardButton ? new Vector3(4, 4, 4) : new Vector3(25, 25, 0.1f);
                if (button is BillboardButton arrow)
                    arrow.camera = osteotomyCamera;
                Player.Set(osteotomy, field.Name, button);
            }
            // Each view's trees are its own.
            foreach (var (view, field) in new[] { ("mainView", "analyzedObjectsTreeView"), ("mainView", "correctedObjectsTreeView"), ("osteotomyView", "boneObjectsTreeView") })
            {
                MonoBehaviour owner = canvas.transform.Find(view).GetComponent<MonoBehaviour>();
                Player.Set(owner, field, Player.Child<TreeView>(owner, field));
            }
            RectTransform osteotomyTarget = Player.Child<RectTransform>(osteotomy, "viewTarget");
            osteotomyTarget.localPosition = viewTarget.localPosition;
            osteotomyTarget.sizeDelta = viewTarget.sizeDelta;
            Player.Set(osteotomy, "viewTarget", osteotomyTarget);
            // The saw's width (mm) and thickness (mm) sliders.
            foreach (var (field, min, max) in new[] { ("virtualSawWidthSlider", 1f, 20f), ("virtualSawThicknessSlider", 0.1f, 3f) })
            {
                Slider slider = Player.Child<Slider>(osteotomy, field);
                slider.minValue = min;
                slider.maxValue = max;
                Player.Set(osteotomy, field, slider);
            }
            // The osteotomy tab's mode buttons lie in its controls panel; those that need a selected bone lie in groups: the
            // bone's, the saw's (with the placed saw's controls in it) and the excision's.
            PanelBox controls = Object.Instantiate(PanelBox(), osteotomy.transform);
            controls.name = "osteotomyControlsPanel";
            Player.Set(osteotomy, "osteotomyControlsPanel", controls);
            Transform content = controls.transform.Find("content");
            foreach (var (group, fields) in new[] {
                (content, new[] { "freeLookButton", "selectBoneButton", "resetOsteotomyStateButton" }),
                (Player.Child<RectTransform>(content, "boneGroup"), new[] { "positionBoneButton", "rotateBoneButton", "attachBonesButton", "resetBoneButton" }),
                (Player.Child<RectTransform>(content, "sawGroup"), new[] { "sawPlacementButton", "changeAxisButton" }),
                (Player.Child<RectTransform>(content.Find("sawGroup"), "sawControlsGroup"), new[] { "moveSawButton", "rotateSawButton", "changeSideButton" }),
                (Player.Child<RectTransform>(content, "excisionGroup"), new[] { "editOpeningButton", "moveSplitMeshButton" }) })
                foreach (string field in fields)
                    Player.Set(osteotomy, field, Player.Child<Button>(group, field));
            // Each disabler covers its group (or button), drawn above all in it, and shows as the view's start leaves it (no
            // bone selected: all but the saw controls' cover); the panel's cover shows while models are volume meshed.
            foreach (string covered in new[] { "resetOsteotomyStateButton", "boneGroup", "sawGroup/sawControlsGroup", "sawGroup", "excisionGroup" })
            {
                GameObject cover = Launcher.Cover(content.Find(covered));
                Player.Set(osteotomy, cover.transform.parent.name + "Disabler", covered.EndsWith("sawControlsGroup") ? Hidden(cover) : cover);
            }
            Player.Set(osteotomy, "osteotomyPanelDisabler", Hidden(Launcher.Cover(controls)));
            ManualMeasurements(main.GetComponent<Main3DView>());
            foreach (CameraController cameraController in canvas.GetComponentsInChildren<CameraController>())
                cameraController.maxZoom = 90;
            RectTransform exit = Player.Child<RectTransform>(canvas, "ExitPanel");
            foreach (var (field, text) in new[] { ("saveReportButton", "Save report"), ("saveCaseButton", "Save case"), ("exitProgramButton", "Exit") })
            {
                Button button = Launcher.Button(exit.gameObject, field, text);
                Player.Set(flow, field, button);
                if (field != "exitProgramButton")
                    Player.Set(flow, field + "Disabler", Launcher.Cover(button));
            }
            // The Help tab's send buttons, each with its disabling cover.
            foreach (string field in new[] { "sendReportButton", "sendImageButton" })
            {
                Button button = Player.Child<Button>(help, field);
                Player.Set(help, field, button);
                Player.Set(help, field + "Disabler", Launcher.Cover(button));
            }

            // The helper skeleton: the "None" mesh, then one blank placeholder mesh per bone.
            SegmentationHelper helper = Player.Root<SegmentationHelper>("SegmentationHelper");
            Player.Child<Camera>(helper, "Camera");
            Player.Set(helper, "meshes", new[] { "None NONE" }.Concat(bones).Select(bone => Bone(helper, bone.Split(' ')[0])).ToArray());
            Player.Set(helper, "nameAbbreviations", new[] { "None NONE" }.Concat(bones).Select(bone => bone.Split(' ')[1]).ToList());
            Player.Set(canvas.transform.Find("mainView").GetComponent<Main3DView>(), "segmentationHelper", helper);

            ColorSettings colors = ScriptableObject.CreateInstance<ColorSettings>();
            Player.Set(colors, "_segmentationBoneColors", Enumerable.Range(0, bones.Length + 1).Select(i => (Color32)Color.Lerp(Color.yellow, Color.blue, i / (float)bones.Length)).ToArray());
            Player.Set(colors, "_otherColor", (Color32)Color.gray);
            foreach (string view in new[] { "mainView", "manualCorrectionView" })
                Player.Set(canvas.transform.Find(view).GetComponent<MonoBehaviour>(), "colorSettings", colors);
        }

        /// <summary>
        /// The 3D tab's manual measurements: the measure buttons in their panel (shown once there are analyzed
        /// objects), the tools writing to the tab's label; the length tool casts from the tab's camera onto the
        /// model, the angle tool's object is its overlay, and the tool casts from its own camera (which its Awake
        /// puts at z -20000) onto its screen-space-camera canvas, laid out as Unity lays it 100 units before that
        /// camera, whose box collider takes the clicks.
        /// </summary>
        static void ManualMeasurements(Main3DView view)
        {
            PanelBox panel = Object.Instantiate(PanelBox(), view.transform);
            panel.name = "manualMeasurementsPanel";
            Player.Set(view, "manualMeasurementsPanel", panel);
            foreach (string field in new[] { "measureLengthButton", "measureAngleButton" })
                Player.Set(view, field, Player.Child<Button>(panel.transform.Find("content"), field));
            TextMeshProUGUI label = Player.Child<TextMeshProUGUI>(view, "typeOfValueTmPro");
            Player.Set(view, "typeOfValueTmPro", label);
            Camera camera = Player.Child<Camera>(view, "camera");
            Player.Set(view.GetComponent<CameraController>(), "camera", camera);

            MeasurementTool length = Player.Child<MeasurementTool>(view, "measurementToolFor3DView");
            Player.Set(length, "cameraView", camera);
            Player.Set(length, "typeOfValueTmPro", label);
            Player.Set(view, "measurementToolFor3DView", length);

            AngleMeasurementTool angle = Player.Child<AngleMeasurementTool>(view, "angleMeasurementToolFor3DView");
            Player.Set(angle, "typeOfValueTmPro", label);
            Player.Set(view, "angleMeasurementToolFor3DView", angle);
            Player.Set(view, "canvasAngleMeasurementTool", angle.gameObject);
            Canvas canvas = Player.Child<Canvas>(angle, "canvasAngle");
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.transform.localPosition = new Vector3(0, 0, -20000 + 100);
            canvas.transform.localScale = Vector3.one * (2 * 100 * Mathf.Tan(30 * Mathf.Deg2Rad) / Screen.height);
            canvas.gameObject.AddComponent<BoxCollider>().size = new Vector3(Screen.width, Screen.height, 0);
            Player.Set(angle, "canvasAngle", canvas);
        }

        /// <summary>A header button with its collapse icon over the content, each with its disabling cover (hidden).</summary>
        static PanelBox PanelBox()
        {
            PanelBox box = Player.Prefab<PanelBox>("PanelBox");
            box.isEnabled = true;
            Button header = Player.Child<Button>(box, "header");
            Player.Set(box, "header", header.gameObject);
            Player.Set(box, "collapsibleIcon", Player.Child<Image>(header, "collapsibleIcon"));
            Player.Set(box, "headerDisabler", Hidden(Launcher.Cover(header)));
            GameObject content = Player.Child<RectTransform>(box, "content").gameObject;
            Player.Set(box, "content", content);
            Player.Set(box, "contentDisabler", Hidden(Launcher.Cover(content.transform)));
            return box;
        }

        /// <summary>A label button with its icon over the hidden content where the entries (buttons with a status icon) go.</summary>
        static CustomDropdown Dropdown()
        {
            CustomDropdown dropdown = Player.Prefab<CustomDropdown>("Dropdown");
            Player.Child<RectTransform>(Player.Child<Button>(dropdown, "Label"), "Icon");
            Hidden(Player.Child<HorizontalLayoutGroup>(dropdown, "Content").gameObject);
            Player.Set(dropdown, "valuesPerColumn", 8);
            ColorIconButton value = Player.Prefab<ColorIconButton>("Value");
            Player.Set(value, "statusIcon", Player.Child<Image>(value, "statusIcon"));
            Player.Set(dropdown, "valuePrefab", value.gameObject);
            return dropdown;
        }

        /// <summary>A bone of the helper skeleton: a blank placeholder mesh, shaded, that rays hit.</summary>
        static MeshFilter Bone(Component helper, string name)
        {
            MeshFilter bone = Shaded(Player.Child<MeshCollider>(helper, name).gameObject.AddComponent<MeshFilter>());
            bone.sharedMesh = new Mesh { name = name };
            return bone;
        }

        /// <summary>The component's renderer gets its material.</summary>
        static T Shaded<T>(T component) where T : Component
        {
            (component.GetComponent<MeshRenderer>() ?? component.gameObject.AddComponent<MeshRenderer>()).sharedMaterial = new Material((Shader)null) { name = component.name };
            return component;
        }

        static GameObject Hidden(GameObject target)
        {
            target.SetActive(false);
            return target;
        }
    }
}
