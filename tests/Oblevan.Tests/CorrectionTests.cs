using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>
    /// The correction tab of an analysed case (its label map comes with the Osteotomy licence): the tibia (voxels
    /// x 8..13, y 7..16) stands on the talus. The axial viewer shows slice z = 19, where its pixel (px, py) is the
    /// voxel (23 - py, px): the tibia covers pixels px 7..16, py 10..15, soft tissue lies at px 4.
    /// </summary>
    [Collection("Player")]
    public class CorrectionTests
    {
        const string View = "Canvas/manualCorrectionView/", Tools = View + "interactionTypeToggleGroup/";

        /// <summary>The correction tab with the label picked and the tool chosen.</summary>
        static AnnotationLabelMap Open(string label, string tool, bool internalBuild = false)
        {
            AnalysedCase.Marked(internalBuild, ProductName.Osteotomy);
            AnalysedCase.Run();
            Play.Run("click Canvas/Tabs/manualCorrectionViewTab", "pick " + View + "currentAnnotationDropDown " + label, "click " + Tools + tool + "Toggle");
            return Object.FindObjectOfType<ManualCorrectionView>().annotationLabelMap;
        }

        /// <summary>The screen point of a pixel of the axial viewer's slice, as its camera shows it.</summary>
        static string At(int px, int py)
        {
            Transform viewer = Object.FindObjectsOfType<DicomImageViewer>().Single(v => v.name == "axialView").transform;
            Vector3 point = viewer.Find("dicomCamera").GetComponent<Camera>().WorldToScreenPoint(viewer.Find("image/target").TransformPoint(new Vector3(px + 0.5f, py + 0.5f, 0)));
            return Mathf.RoundToInt(point.x) + " " + Mathf.RoundToInt(point.y);
        }

        static short Label(AnnotationLabelMap map, int px, int py) => map.data3D[23 - py, px, 19];

        static short[] Stroke(AnnotationLabelMap map) => Enumerable.Range(10, 6).Select(py => Label(map, 4, py)).ToArray();

        static string Hover() => Play.Line(Play.Run("list " + View + "axialView/mouseHoverText"), View + "axialView/mouseHoverText");

        [Fact]
        public void BrushPaintsTheEraserClearsAndUndoRedoStepThroughThem()
        {
            AnnotationLabelMap map = Open("tibia", "brush");
            Play.Run("move " + At(4, 10), "drag left " + At(4, 10) + " " + At(4, 15));
            Assert.Equal(new short[] { 1, 1, 1, 1, 1, 1 }, Stroke(map));
            Assert.EndsWith("text \"tibia (cor = 8, sag = 4, ax = 19) HU: -1000\"", Hover());

            Play.Run("click " + Tools + "eraserToggle", "move " + At(4, 12), "mouse left " + At(4, 12));
            Assert.Equal(new short[] { 1, 1, 0, 1, 1, 1 }, Stroke(map));
            Play.Run("key Ctrl+Z");
            Assert.Equal(new short[] { 1, 1, 1, 1, 1, 1 }, Stroke(map));
            Play.Run("frames 1", "key Ctrl+Z");
            Assert.Equal(new short[6], Stroke(map));
            Play.Run("frames 1", "key Ctrl+Y", "frames 1", "key Ctrl+Y");
            Assert.Equal(new short[] { 1, 1, 0, 1, 1, 1 }, Stroke(map));
        }

        [Fact]
        public void NewAnnotationIsPaintedAndAClearedAnnotationLeavesTheLabelMap()
        {
            AnnotationLabelMap map = Open("tibia", "brush");
            Play.Run("click " + View + "newAnnotationButton", "type " + View + "newAnnotationMenu/newAnnotationNameInputField cyst",
                "click " + View + "newAnnotationMenu/createButton", "move " + At(12, 12), "mouse left " + At(12, 12));
            Assert.Equal(4, Label(map, 12, 12));
            Assert.EndsWith("text \"cyst (cor = 11, sag = 12, ax = 19) HU: 1000\"", Hover());

            Play.Run("pick " + View + "currentAnnotationDropDown talus", "click " + View + "clearAnnotationButton");
            Assert.DoesNotContain((short)3, map.data3D.Cast<short>());
            Assert.Contains((short)1, map.data3D.Cast<short>());
        }

        /// <summary>The stroke below the tibia (voxels x 8..13, y 4, z 19) joins its corrected mesh (in voxel units).</summary>
        [Fact]
        public void UpdatedMeshesFollowThePaintedLabelMap()
        {
            Open("tibia", "brush");
            Bounds analysed = GameObject.Find("tibia").GetComponent<MeshFilter>().sharedMesh.bounds;
            Play.Run("move " + At(4, 10), "drag left " + At(4, 10) + " " + At(4, 15), "click " + View + "updateMeshesButton");
            for (int i = 0; i < 500 && !string.IsNullOrEmpty(UI.StatusDisplay.GetStatus(0)); i++)
            {
                Thread.Sleep(10);
                Play.Run();
            }

            Mesh corrected = Object.FindObjectOfType<ManualCorrectionView>().transform.Find("Corrected Objects Slot/tibia/tibia Mesh").GetComponent<MeshFilter>().sharedMesh;
            var painted = new Vector3(10.5f, 4f, 19f);
            Assert.False(analysed.Contains(painted));
            Assert.True(corrected.bounds.Contains(painted));
            Assert.Contains("Canvas/mainView/Corrected Objects Slot/tibia", Play.Run("click Canvas/Tabs/mainViewTab", "list Canvas/mainView"));
        }

        /// <summary>The smart tool's block (brush size 5) about the voxel (13, 12) holds tibia (x 11..13) and soft tissue (x 14, 15).</summary>
        [Fact]
        public void SmartToolLabelsTheBoneOfTheBlockAroundTheClick()
        {
            AnnotationLabelMap map = Open("talus", "smartTool");
            Play.Run("move " + At(12, 10), "key Alpha5", "mouse left " + At(12, 10));

            Assert.Equal(3, map.data3D[13, 12, 19]);
            Assert.Equal(3, map.data3D[11, 10, 17]);
            Assert.Equal(0, map.data3D[14, 12, 19]);
            Assert.Equal(1, map.data3D[10, 12, 19]);
            Assert.Equal(1200 + 75, map.data3D.Cast<short>().Count(label => label == 3));
        }

        [Fact]
        public void NewStrokeAfterAnUndoEmptiesTheRedoStack()
        {
            AnnotationLabelMap map = Open("tibia", "brush");
            Play.Run("move " + At(4, 10), "mouse left " + At(4, 10), "key Ctrl+Z", "frames 1", "mouse left " + At(4, 15), "key Ctrl+Y");

            Assert.Equal(new short[] { 0, 0, 0, 0, 0, 1 }, Stroke(map));
            Assert.EndsWith("button (not interactable)", Play.Line(Play.Run("list " + View + "redoButton"), View + "redoButton"));
        }

        /// <summary>Key 5 sets the shared slider; a brush of 5 (voxels x 15..19, y 6 down to 2 from the pointer's) leaves out its corners.</summary>
        [Fact]
        public void BrushSizeKeySetsTheSliderAndTheBrushShape()
        {
            AnnotationLabelMap map = Open("talus", "brush");
            Play.Run("move " + At(6, 8), "key Alpha5", "mouse left " + At(6, 8));

            Assert.Equal(View + "brushSizeSlider  slider 5 [1..9]", Play.Line(Play.Run("list " + View + "brushSizeSlider"), View + "brushSizeSlider"));
            short[,] square = new short[5, 5];
            for (int row = 0; row < 5; row++)
                for (int col = 0; col < 5; col++)
                    square[row, col] = Label(map, 6 - row, 8 - col);
            Assert.Equal(new short[,] { { 0, 3, 3, 3, 0 }, { 3, 3, 3, 3, 3 }, { 3, 3, 3, 3, 3 }, { 3, 3, 3, 3, 3 }, { 0, 3, 3, 3, 0 } }, square);
        }

        /// <summary>A brush of 9 (voxels x 3..11, y 20 down to 12) paints its 81 voxels less the 12 of its rounded corners, and not the image's corner voxel.</summary>
        [Fact]
        public void RoundedBrushPaintsOnlyTheVoxelsItCovers()
        {
            AnnotationLabelMap map = Open("talus", "brush");
            short corner = map.data3D[0, 0, 0];
            int painted = map.data3D.Cast<short>().Count(label => label == 3);
            Play.Run("move " + At(20, 20), "key Alpha9", "mouse left " + At(20, 20));

            Assert.Equal(painted + 69, map.data3D.Cast<short>().Count(label => label == 3));
            Assert.Equal(corner, map.data3D[0, 0, 0]);
        }

        /// <summary>The axial viewer opens on slice 19 of 40: its slider shows that slice, and a wheel notch pages one slice.</summary>
        [Fact]
        public void SliceSliderShowsTheOpenedSliceAndAWheelNotchPagesOne()
        {
            Open("tibia", "brush");
            Assert.EndsWith("slider 19 [0..39]", Play.Line(Play.Run("list " + View + "axialView/sliceSlider"), View + "axialView/sliceSlider"));
            Play.Run("move " + At(4, 10), "wheel 1 " + At(4, 10));
            Assert.Contains("ax = 20)", Hover());
        }

        /// <summary>Painting marks the old and the new label for the rebuild (sorted, once each, never label 0); clearing marks its label.</summary>
        [Fact]
        public void EditsMarkTheLabelsWhoseMeshesAreRebuilt()
        {
            var image = new MedicalImage<short>(new short[8], new Vector3Int(2, 2, 2), Vector3.one, Matrix4x4.identity, "A1", "Doe^Jane", "P1", "ANKLE", "R", "1", false, null);
            AnnotationLabelMap map = AnnotationLabelMap.FromAnnotationData(new short[] { 0, 5, 2, 2, 0, 0, 0, 0 }, string.Empty, image);
            map.AddPoint(new DicomPoint(1, 0, 0, 3));
            map.AddPoint(new DicomPoint(0, 1, 0, 3));
            map.AddPoint(new DicomPoint(0, 0, 1, 3));
            Assert.Equal(new[] { 2, 3, 5 }, map.editedIndexes);

            map.ClearAnnotation(4);
            Assert.Equal(new[] { 2, 3, 4, 5 }, map.editedIndexes);
        }

        /// <summary>A cleared bone has no surface left: the update rebuilds the others and ends (the analysed mesh stands for the cleared one).</summary>
        [Fact]
        public void UpdateAfterClearingAnAnnotationRebuildsTheRest()
        {
            Open("tibia", "brush");
            Play.Run("move " + At(4, 10), "mouse left " + At(4, 10), "pick " + View + "currentAnnotationDropDown talus", "click " + View + "clearAnnotationButton",
                "click " + View + "updateMeshesButton", "frames 5");
            for (int i = 0; i < 500 && !string.IsNullOrEmpty(UI.StatusDisplay.GetStatus(0)); i++)
            {
                Thread.Sleep(10);
                Play.Run();
            }

            Assert.Contains(View + "Corrected Objects Slot/tibia", Play.Run("list " + View));
            Assert.Empty(UI.StatusDisplay.GetStatus(0));
        }

        /// <summary>Each folder dialog is driven as in ProgramTests: the home folder, then OK.</summary>
        [Fact]
        public void InternalBuildSavesTheSegmentedLabelMapAndArchivesTheWorkFolder()
        {
            AnnotationLabelMap map = Open("tibia", "brush", internalBuild: true);
            string home = System.Environment.GetEnvironmentVariable("HOME"), saved = Path.Combine(home, "segmentedlabelmap.dimage");
            string archive = Path.Combine(home, PathUtility.GetWorkFolderArchiveName());
            File.Delete(saved);
            File.Delete(archive);
            Play.Run("click Canvas/Tabs/helpViewTab");
            ProgramTests.PickHomeFolder("click Canvas/helpView/saveSegmentedLabelMapPanel/saveSegmentedLabelMapButton");
            ProgramTests.PickHomeFolder("click Canvas/helpView/saveWorkFolderPanel/saveWorkFolderButton");

            Assert.Equal(map.DataShort, DMesh.Reader.ReadLabelMap(saved));
            using (var zip = Ionic.Zip.ZipFile.Read(archive))
                Assert.Contains("labels.dimage", zip.EntryFileNames);
        }
    }
}
