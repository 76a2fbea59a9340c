using System.IO;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>
    /// The osteotomy tab of an analysed case (tibia on talus) as a user runs it in the program's 700 x 500 window:
    /// buttons clicked, bones and 3D handles pointed at through the view's camera.
    /// </summary>
    static class Osteotomy
    {
        public const string View = "Canvas/osteotomyView/";
        /// <summary>The mode buttons' panel and its groups: the bone's, the saw's (with the placed saw's controls) and the excision's.</summary>
        public const string Controls = View + "osteotomyControlsPanel/content/", BoneGroup = Controls + "boneGroup/", SawGroup = Controls + "sawGroup/",
            SawControls = SawGroup + "sawControlsGroup/", ExcisionGroup = Controls + "excisionGroup/";

        /// <summary>The tab of the case (its tibia from the slice tibiaFrom up: see AnalysedCase).</summary>
        public static OsteotomyView Open(int tibiaFrom = 14)
        {
            Screen.SetResolution(700, 500, false);
            AnalysedCase.Marked(false, false, tibiaFrom, ProductName.Osteotomy);
            AnalysedCase.Run();
            Play.Run("click Canvas/Tabs/osteotomyViewTab", "frames 3");
            return Object.FindObjectOfType<OsteotomyView>();
        }

        static Camera Camera => Object.FindObjectOfType<OsteotomyView>().GetComponent<CameraController>()._camera;

        public static Transform Bone(string bone) => Object.FindObjectOfType<OsteotomyView>().transform.Find("meshParent/" + bone + "/Orthonormalized Objects");

        /// <summary>The screen point of the middle of the bone.</summary>
        public static string At(string bone)
        {
            MeshCollider collider = Bone(bone).Find("Bone Click Emitter").GetComponent<MeshCollider>();
            Vector3 p = Camera.WorldToScreenPoint(collider.transform.TransformPoint(collider.sharedMesh.bounds.center));
            return $"{Mathf.RoundToInt(p.x)} {Mathf.RoundToInt(p.y)}";
        }

        /// <summary>Selects the bone by a click and zooms the view out so that the handles around it are on the screen.</summary>
        public static void Select(string bone) => Play.Run("click " + Controls + "selectBoneButton", "mouse left " + At(bone), "frames 2", "wheel -3 350 250", "frames 3");

        /// <summary>In saw placement, a drag on the middle of the selected bone places the saw there; the release cuts.</summary>
        public static void Cut(string bone) => Play.Run("click " + SawGroup + "sawPlacementButton", "drag left " + At(bone) + " " + At(bone), "frames 3");

        /// <summary>A drag (20 frames) from the screen point nearest the middle of the handle where the mouse meets it first.</summary>
        public static string Drag(string handle, int dx, int dy)
        {
            BoxCollider box = Object.FindObjectOfType<OsteotomyView>().transform.Find(handle).GetComponent<BoxCollider>();
            float[] steps = { 0, 0.1f, -0.1f, 0.2f, -0.2f, 0.3f, -0.3f, 0.4f, -0.4f };
            Vector3 point = steps.SelectMany(u => steps.Select(v => Camera.WorldToScreenPoint(box.transform.TransformPoint(box.center + Vector3.Scale(box.size, new Vector3(u, v, 0))))))
                .Select(p => new Vector3(Mathf.Round(p.x), Mathf.Round(p.y)))
                .First(p => Physics.Raycast(Camera.ScreenPointToRay(p), out RaycastHit hit) && hit.collider == box);
            return $"drag left {point.x} {point.y} {point.x + dx} {point.y + dy} 20";
        }

        public static string Text(string name) => Object.FindObjectOfType<OsteotomyView>().transform.Find(name).GetComponent<TMP_Text>().text;

        public static Mesh Piece(string bone, int piece) => Bone(bone).Find("Split Mesh " + piece).GetComponent<MeshFilter>().sharedMesh;
    }

    [Collection("Player")]
    public class OsteotomyTests
    {
        [Fact]
        public void SawPlacedOnTheTibiaCutsItInTwoOnTheSawPlaneAndTheOpenedCutChangesTheMeasurements()
        {
            Osteotomy.Open();
            Osteotomy.Select("tibia");
            Osteotomy.Cut("tibia");

            // Each piece lies on its side of the saw's plane (its up through its position); the cut's pieces close on it.
            Transform saw = Osteotomy.Bone("tibia").Find("Virtual Saw");
            float Side(int piece, System.Func<float[], float> pick)
            {
                Transform part = Osteotomy.Bone("tibia").Find("Split Mesh " + piece);
                return pick(Osteotomy.Piece("tibia", piece).vertices.Select(v => Vector3.Dot(part.TransformPoint(v) - saw.position, saw.up)).ToArray());
            }
            Assert.True(Osteotomy.Piece("tibia", 0).triangles.Length > 0 && Osteotomy.Piece("tibia", 1).triangles.Length > 0);
            Assert.True(Side(0, d => d.Max()) < 0.001f && Side(1, d => d.Min()) > -0.001f);

            Play.Run("click " + Osteotomy.ExcisionGroup + "editOpeningButton", "frames 2");
            Play.Run(Osteotomy.Drag("cutOpeningHandle", 40, 40), "frames 10");
            Match shown = Regex.Match(Osteotomy.Text("measurementsOverlay"), "Tibia length    21.70 mm<.*?</font><#00ffff> ([0-9.]+) mm");
            Assert.True(shown.Success);
            Assert.NotEqual("21.70", shown.Groups[1].Value);
            Assert.NotEqual("0.0°", Osteotomy.Text("wedgeAngleText"));
        }

        [Fact]
        public void HandlesMoveAndRotateTheBoneAndTheSplitPieceTheTreeHidesItAndTheResetsUndoThem()
        {
            Osteotomy.Open();
            Osteotomy.Select("tibia");
            Osteotomy.Cut("tibia");
            string View = Osteotomy.View;

            Play.Run("click " + Osteotomy.BoneGroup + "positionBoneButton", "frames 2");
            Play.Run(Osteotomy.Drag("boneParentVerticalHandle", 40, 30), "frames 2");
            Assert.NotEqual("0.0 MM", Osteotomy.Text("boneXText"));
            Play.Run("click " + Osteotomy.BoneGroup + "rotateBoneButton", "frames 2");
            Play.Run(Osteotomy.Drag("boneRotationDepthHandle", 40, 30), "frames 2");
            Assert.NotEqual("0.0°", Osteotomy.Text("boneRollText"));
            Vector3 piece = Osteotomy.Bone("tibia").Find("Split Mesh 1").localPosition;
            Play.Run("click " + Osteotomy.ExcisionGroup + "moveSplitMeshButton", "frames 2");
            Play.Run(Osteotomy.Drag("splitMeshVerticalHandle", 40, 30), "frames 2");
            Assert.NotEqual(piece, Osteotomy.Bone("tibia").Find("Split Mesh 1").localPosition);
            Play.Run("click " + View + "boneObjectsTreeView/tibia/childContainer/Cut Bone 2/visibilityToggle");
            Assert.False(Osteotomy.Bone("tibia").Find("Split Mesh 1").GetComponent<MeshRenderer>().enabled);

            Play.Run("click " + Osteotomy.BoneGroup + "resetBoneButton", "frames 2");
            Assert.Equal(("0.0 MM", "0.0°"), (Osteotomy.Text("boneXText"), Osteotomy.Text("boneRollText")));
            Assert.Equal((Vector3.zero, Quaternion.identity), (Osteotomy.Bone("tibia").localPosition, Osteotomy.Bone("tibia").localRotation));

            string listed = Play.Run("click " + Osteotomy.Controls + "resetOsteotomyStateButton", "frames 2", "list " + View + "boneObjectsTreeView/tibia");
            Assert.Empty(Osteotomy.Piece("tibia", 1).vertices);
            Assert.Equal(Osteotomy.Bone("tibia").Find("Bone Click Emitter").GetComponent<MeshCollider>().sharedMesh.vertexCount, Osteotomy.Piece("tibia", 0).vertexCount);
            Assert.DoesNotContain("Cut Bone", listed);
        }

        /// <summary>
        /// The corrected tibia comes from the correction tab's label map: a voxel beside it relabelled (as the tab's brush
        /// does through AnnotationLabelMap.AddPoint), then the tab's update of the 3D models.
        /// </summary>
        [Fact]
        public void AttachedTalusMovesWithTheTibiaAndTheModelsChangeToTheCorrectedOnesAndBack()
        {
            OsteotomyView view = Osteotomy.Open();
            string View = Osteotomy.View;
            Osteotomy.Select("tibia");
            Play.Run("click " + Osteotomy.BoneGroup + "attachBonesButton", "frames 2", "mouse left " + Osteotomy.At("talus"), "frames 2", "click " + Osteotomy.BoneGroup + "positionBoneButton", "frames 2");
            Vector3 talus = Osteotomy.Bone("talus").position;
            Play.Run(Osteotomy.Drag("boneParentVerticalHandle", 40, 30), "frames 2");
            Assert.NotEqual(Vector3.zero, Osteotomy.Bone("tibia").localPosition);
            Assert.Equal(0f, Vector3.Distance(Osteotomy.Bone("tibia").position - Osteotomy.Bone("tibia").parent.position, Osteotomy.Bone("talus").position - talus), 3);

            Vector3 Size() => Osteotomy.Bone("tibia").Find("Bone Click Emitter").GetComponent<MeshCollider>().sharedMesh.bounds.size;
            Vector3 analysed = Size();
            AnnotationLabelMap labels = view.transform.parent.Find("manualCorrectionView").GetComponent<ManualCorrectionView>().annotationLabelMap;
            int tibia = labels.labelDictionary.First(label => label.Value == "tibia").Key, i = System.Array.IndexOf(labels.DataShort, (short)tibia);
            labels.AddPoint(new DicomPoint(i / 24 % 24 - 1, i % 24, i / 576, tibia));
            Play.Run("click Canvas/Tabs/manualCorrectionViewTab", "frames 2", "click Canvas/manualCorrectionView/updateMeshesButton");
            for (int k = 0; k < 500 && !view.correctedMeshesChanged; k++) { Thread.Sleep(10); Play.Run(); }

            const string Popup = "Canvas/Popups/ModelChangePopup/";
            Play.Run("click Canvas/Tabs/osteotomyViewTab", "frames 2", "click " + View + "changeModelsButton", "frames 3", "click " + Popup + "correctedModelsToggle", "click " + Popup + "confirmButton", "frames 3");
            // The corrected bones are volume meshed on a thread.
            for (int k = 0; k < 500 && view.correctedMeshesChanged; k++) { Thread.Sleep(10); Play.Run(); }
            Assert.Equal((ModelType.Corrected, ModelType.Analyzed), (view.GetOsteotomyData()[0].modelType, view.GetOsteotomyData()[1].modelType));
            Assert.NotEqual(analysed, Size());

            Play.Run("click " + View + "changeModelsButton", "frames 3", "click " + Popup + "analyzedModelsToggle", "click " + Popup + "confirmButton", "frames 3");
            Assert.Equal(ModelType.Analyzed, view.GetOsteotomyData()[0].modelType);
            Assert.Equal(analysed, Size());
        }

        /// <summary>The STL models go to the home folder (the folder dialog), the report to a new folder (the save dialog).</summary>
        [Fact]
        public void SavedStlModelsHoldBothPiecesOfTheCutBoneAndTheReportTheCutBoneAndTheChangedMeasurements()
        {
            Osteotomy.Open();
            string View = Osteotomy.View, home = System.Environment.GetEnvironmentVariable("HOME");
            Osteotomy.Select("tibia");
            Osteotomy.Cut("tibia");
            Play.Run("click " + Osteotomy.ExcisionGroup + "editOpeningButton", "frames 2");
            Play.Run(Osteotomy.Drag("cutOpeningHandle", 40, 40), "frames 10");
            foreach (string file in new[] { "tibia_1.stl", "tibia_2.stl", "talus.stl" })
                File.Delete(Path.Combine(home, file));

            ProgramTests.PickHomeFolder("click " + View + "saveStlsButton");
            // Binary STL: an 80 byte header, the triangle count, 50 bytes a triangle.
            foreach (var (file, piece) in new[] { ("tibia_1.stl", Osteotomy.Piece("tibia", 0)), ("tibia_2.stl", Osteotomy.Piece("tibia", 1)), ("talus.stl", Osteotomy.Piece("talus", 0)) })
                Assert.Equal(84 + 50 * piece.triangles.Length / 3, new FileInfo(Path.Combine(home, file)).Length);

            string folder = Path.Combine(Path.GetTempPath(), "oblevan-osteotomy-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Case.WithFileDialog("Save Osteotomy Report", folder + "/report", "click " + View + "saveCsvButton");
            string[] report = File.ReadAllLines(Path.Combine(folder, "report.csv"));
            // The tibia's row (vectors without their commas) under the header's 15 columns; then the changed measurements.
            Assert.Equal(15, report[0].Split(',').Length);
            string[] tibia = report[1].Split(',');
            Assert.Equal(("tibia", 15, "5", "0.1"), (tibia[0], tibia.Length, tibia[3], tibia[4]));
            Assert.Equal(float.Parse(Osteotomy.Text("openingTiltAngleText").TrimEnd('°')), float.Parse(tibia[9]), 1);
            Assert.Equal(new[] { "", "Measurement,Original Value,Changed Value" }, report.Skip(2).Take(2));
            Assert.Matches("^Tibia length \\( mm\\),21.7,22\\.[0-9]+$", report.First(line => line.StartsWith("Tibia length")));
        }

        /// <summary>A case saved after a cut and an opening of the tibia, then opened in a new program: the cut comes back.</summary>
        [Fact]
        public void SavedCaseOpensWithTheOsteotomyStatesAndTheCutBone()
        {
            OsteotomyView view = Osteotomy.Open();
            Osteotomy.Select("tibia");
            Osteotomy.Cut("tibia");
            Play.Run("click " + Osteotomy.ExcisionGroup + "editOpeningButton", "frames 2");
            Play.Run(Osteotomy.Drag("cutOpeningHandle", 40, 40), "frames 10");
            string states = Newtonsoft.Json.JsonConvert.SerializeObject(view.GetOsteotomyData());
            Vector3[] piece0 = Osteotomy.Piece("tibia", 0).vertices, piece1 = Osteotomy.Piece("tibia", 1).vertices;
            view = Case.SaveAndOpen(Case.NewPath()).transform.parent.Find("osteotomyView").GetComponent<OsteotomyView>();
            Play.Run("click Canvas/Tabs/osteotomyViewTab", "frames 2");
            Assert.Equal(states, Newtonsoft.Json.JsonConvert.SerializeObject(view.GetOsteotomyData()));
            Assert.Equal(piece0, Osteotomy.Piece("tibia", 0).vertices);
            Assert.Equal(piece1, Osteotomy.Piece("tibia", 1).vertices);
        }

        /// <summary>
        /// Before a bone is selected the saw's group lies under its cover, as the bone's and the excision's do: the click
        /// is refused, nothing is thrown and the guide text stays. A selected bone uncovers the saw's placement, not yet
        /// the placed saw's controls.
        /// </summary>
        [Fact]
        public void SawButtonBeforeABoneIsSelectedIsCoveredAndThrowsNothing()
        {
            Osteotomy.Open();
            long logged = new FileInfo(Play.LogFile).Length;
            string clicked = Play.Run("click " + Osteotomy.SawGroup + "sawPlacementButton", "frames 2");
            Assert.Contains(Osteotomy.SawGroup + "sawPlacementButton is covered by Disabler", clicked);
            Assert.DoesNotContain("Exception", Play.Log(logged));
            Assert.Equal("SELECT MODE TO BEGIN", Osteotomy.Text("typeOfValueTmPro"));
            string listed = Play.Run("list " + Osteotomy.Controls);
            foreach (string button in new[] { Osteotomy.BoneGroup + "positionBoneButton", Osteotomy.SawControls + "rotateSawButton", Osteotomy.ExcisionGroup + "editOpeningButton", Osteotomy.Controls + "resetOsteotomyStateButton" })
                Assert.Equal(button + "  button (covered by Disabler)", Play.Line(listed, button));
            Assert.Equal(Osteotomy.Controls + "selectBoneButton  button", Play.Line(listed, Osteotomy.Controls + "selectBoneButton"));

            Osteotomy.Select("tibia");
            listed = Play.Run("list " + Osteotomy.Controls);
            Assert.Equal(Osteotomy.SawGroup + "sawPlacementButton  button", Play.Line(listed, Osteotomy.SawGroup + "sawPlacementButton"));
            Assert.Equal(Osteotomy.SawControls + "rotateSawButton  button (covered by Disabler)", Play.Line(listed, Osteotomy.SawControls + "rotateSawButton"));
        }

        /// <summary>
        /// The tibia standing right on the talus is open where it meets it: the casts from the ends of its axis along the
        /// axis meet no face of it from the front (as Unity's mesh colliders are hit), so the ends stay on the axis. After a
        /// cut off its middle the distances from the axis's start and end differ and add up to the bone's length along its axis.
        /// </summary>
        [Fact]
        public void DistancesFromTheAxisEndsOfACutOffTheMiddleDifferAndAddUpToTheBoneLength()
        {
            Osteotomy.Open(tibiaFrom: 10);
            Osteotomy.Select("tibia");
            Osteotomy.Cut("tibia");

            float Shown(string text) => float.Parse(Osteotomy.Text(text).Replace(" MM", ""), System.Globalization.CultureInfo.InvariantCulture);
            float start = Shown("distanceFromAxisStartValueText"), end = Shown("distanceFromAxisEndValueText");
            float length = Osteotomy.Bone("tibia").Find("Bone Click Emitter").GetComponent<MeshCollider>().sharedMesh.bounds.size.z;
            Assert.True(Mathf.Abs(start - end) > 1, $"{start} / {end}");
            Assert.Equal(length, start + end, 0.15);
        }

        /// <summary>
        /// The saw turned about its horizontal handle tilts against the bone's axis (the bone's forward) without panning:
        /// the tilt shown is the blade's deviation from square, 90° less the angle between the saw's up and the axis.
        /// </summary>
        [Fact]
        public void SawTurnedAboutItsHorizontalAxisShowsItsTiltAgainstTheBoneAxisAndNoPan()
        {
            Osteotomy.Open();
            Osteotomy.Select("tibia");
            Osteotomy.Cut("tibia");
            Assert.Equal(("90.0°", "0.0°"), (Osteotomy.Text("sawTiltText"), Osteotomy.Text("sawPanText")));

            Play.Run("click " + Osteotomy.SawControls + "rotateSawButton", "frames 2");
            Play.Run(Osteotomy.Drag("sawRotationHorizontalHandle", 30, 30), "frames 3");
            Transform saw = Osteotomy.Bone("tibia").Find("Virtual Saw");
            float angle = Vector3.Angle(saw.up, Osteotomy.Bone("tibia").forward);
            Assert.InRange(angle, 1f, 89f);
            Assert.Equal(($"{90f - angle:0.0}°", "0.0°"), (Osteotomy.Text("sawTiltText"), Osteotomy.Text("sawPanText")));
        }
    }
}
