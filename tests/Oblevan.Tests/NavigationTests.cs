/*
 * PatientIn3D opens the ankle program and hands the flow controller a 24-voxel image holding a
 * cube of bone through the controller's private loading methods. It then waits until the slice
 * plane controller is enabled, taking that as the sign that the 3D view is ready. The tests drive
 * that view with Play.Run drags, wheel turns and keys, and read back the camera's transform or the
 * slice plane's. The last test checks the two-stage values on their own, with no scene.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>The 3D tab of the ankle program with a small image loaded through the flow controller's own path.</summary>
    static class PatientIn3D
    {
        public static Main3DView Load()
        {
            var data = new short[24 * 24 * 24];
            for (int i = 0; i < data.Length; i++)
                data[i] = (short)(new[] { i % 24, i / 24 % 24, i / 576 }.All(c => c >= 6 && c < 18) ? 1000 : -1000);
            return Load(Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle }, data, new Vector3Int(24, 24, 24));
        }

        /// <summary>The image's voxels (y fastest, then x, then z) of 0.5 x 0.5 x 1 mm in the ankle program of the product with the licences.</summary>
        public static Main3DView Load(ProductInformation product, ProductName[] licences, short[] data, Vector3Int dimensions) =>
            Load(product, licences, new MedicalImage<short>(data, dimensions, new Vector3(0.5f, 0.5f, 1f), Matrix4x4.identity, "A1", "Doe^Jane", "P1", "ANKLE", "R", "1", false, null));

        public static Main3DView Load(ProductInformation product, ProductName[] licences, MedicalImage<short> image)
        {
            Try.Try.Open(ProgramScene.Ankle, product, licences);
            // Two frames run after the program is opened, before the flow controller is looked up.
            Play.Run("frames 2");
            FlowController flow = Object.FindObjectOfType<FlowController>();
            // As the data browser does before it hands on an image: the scene cleared, a new working folder.
            typeof(FlowController).GetMethod("OnDicomLoading", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(flow, new object[] { false });
            typeof(FlowController).GetMethod("OnReceiveImage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(flow, new object[] { image });
            Main3DView view = Object.FindObjectOfType<Main3DView>();
            // This waits up to 100 frames for the controller to be enabled; the loop ends without
            // failing if it never is.
            for (int i = 0; i < 100 && !Object.FindObjectOfType<SlicePlaneController>().enabled; i++) Play.Run();
            // Points stay inside the 700 x 500 window that the launcher sets (nothing maximises it here).
            Play.Run("move 300 200");
            return view;
        }
    }

    [Collection("Player")]
    public class NavigationTests
    {
        [Fact]
        public void DragsOrbitAndPanTheWheelZoomsAndRResets()
        {
            CameraController camera = PatientIn3D.Load().GetComponent<CameraController>();
            CameraTransform start = camera.GetCameraTransform();

            Play.Run("drag left 300 200 400 180", "frames 2");
            CameraTransform orbited = camera.GetCameraTransform();
            // The drag goes 100 px right and 20 px up, so yaw grows by 100° and pitch by 20°, one
            // degree a pixel; DeltaAngle ignores the 360° wrap.
            Assert.Equal(0f, Mathf.DeltaAngle(start.rotation.y + 100, orbited.rotation.y), 2);
            Assert.Equal(0f, Mathf.DeltaAngle(start.rotation.x + 20, orbited.rotation.x), 2);

            Play.Run("drag right 300 200 310 200", "frames 2");
            // A 10 px drag with the right button pans the camera 10 units.
            Assert.Equal(10f, Vector3.Distance(start.position, camera.GetCameraTransform().position), 2);

            Play.Run("wheel 2 300 200", "frames 2");
            // Two wheel steps lower the zoom by 0.2, so each step is worth 0.1.
            Assert.Equal(start.zoom - 0.2f, camera.GetCameraTransform().zoom, 2);

            Play.Run("key R", "frames 2");
            CameraTransform reset = camera.GetCameraTransform();
            Assert.Equal((start.position, start.rotation, start.zoom), (reset.position, reset.rotation, reset.zoom));
        }

        [Fact]
        public void SlicePlaneOrientsMovesAndTiltsWithItsSideNotation()
        {
            PatientIn3D.Load();
            SlicePlaneController plane = Object.FindObjectOfType<SlicePlaneController>();
            Play.Run("click Canvas/mainView/slicePlaneVisibilityToggle");
            Vector3 Normal(SlicePlaneOrientation orientation) => plane.baseTransform.TransformDirection(orientation.GetNormalVector());

            Play.Run("click Canvas/mainView/orientSlicePlaneToCoronalButton", "frames 1");
            SlicePlaneSideNotation notation = Object.FindObjectOfType<SlicePlaneSideNotation>();
            // Each orientation is checked by comparing the plane's up with the orientation's
            // normal in the base frame. The side notation turns 90° about y for coronal, is
            // disabled for sagittal and rests at identity for axial.
            Assert.True(Vector3.Angle(Normal(SlicePlaneOrientation.Coronal_Posterior), plane.planeTransform.up) < 0.1f);
            Assert.True(notation.enabled && Quaternion.Angle(Quaternion.Euler(0, 90, 0), notation.transform.rotation) < 0.1f);
            Play.Run("click Canvas/mainView/orientSlicePlaneToSagittalButton", "frames 1");
            Assert.True(Vector3.Angle(Normal(SlicePlaneOrientation.Sagittal_Left), plane.planeTransform.up) < 0.1f);
            Assert.False(notation.enabled);
            Play.Run("click Canvas/mainView/orientSlicePlaneToAxialButton", "frames 1");
            Vector3 axial = Normal(SlicePlaneOrientation.Axial_Up), center = plane.planeTransform.position;
            Assert.True(Vector3.Angle(axial, plane.planeTransform.up) < 0.1f);
            Assert.True(notation.enabled && Quaternion.Angle(Quaternion.identity, notation.transform.rotation) < 0.1f);

            // Shift drag moves the plane by the drag's x + y along its normal; Ctrl drag tilts it by a fifth of that.
            Play.Run("drag Shift+left 300 200 310 205", "frames 2");
            // The drag is (10, 5), so the plane moves 15 along the axial normal.
            Assert.True(Vector3.Distance(center + axial * 15, plane.planeTransform.position) < 0.01f);
            Play.Run("drag Ctrl+left 300 200 340 210", "frames 2");
            // The drag is (40, 10), so the tilt is 50 / 5 = 10°; Ctrl+R then undoes the tilt and
            // Shift+R undoes the move.
            Assert.Equal(10f, Vector3.Angle(axial, plane.planeTransform.up), 1);
            Play.Run("key Ctrl+R", "frames 1");
            Assert.True(Vector3.Angle(axial, plane.planeTransform.up) < 0.1f);
            Play.Run("key Shift+R", "frames 1");
            Assert.True(Vector3.Distance(center, plane.planeTransform.position) < 0.01f);
        }

        [Fact]
        public void CameraStaysWithinItsPanBoundsAndZoomLimits()
        {
            CameraController camera = PatientIn3D.Load().GetComponent<CameraController>();
            Vector3 start = camera.GetCameraTransform().position;

            // The image's extents are (6, 6, 12): the pan stops at 5 times the larger of x and y.
            Play.Run("drag right 300 200 400 200", "frames 2");
            // A 100 px drag would pan 100 units; the pan stops at 5 × 6 = 30.
            Assert.Equal(30f, Vector3.Distance(start, camera.GetCameraTransform().position), 2);
            Play.Run("wheel -1000 300 200", "frames 2");
            // A negative wheel raises the zoom up to maxZoom, and a positive one lowers it down to
            // 1.
            Assert.Equal(camera.maxZoom, camera.GetCameraTransform().zoom);
            Play.Run("wheel 1000 300 200", "frames 2");
            Assert.Equal(1f, camera.GetCameraTransform().zoom);
        }

        [Fact]
        public void TwoStageValuesClampTheAppliedPartAndTheReadTotal()
        {
            var zoom = new TwoStageFloat { applied = 8, unApplied = 5 };
            // The total 8 + 5 = 13 reads as 10 when clamped, while the float conversion gives 13
            // unclamped. Apply folds 13 into applied, and ClampApplied brings it to 10 with
            // unApplied at 0.
            Assert.Equal(10f, zoom.GetClampedTotal(0, 10));
            Assert.Equal(13f, (float)zoom);
            zoom.Apply();
            zoom.ClampApplied(1, 10);
            Assert.Equal((10f, 0f), (zoom.applied, zoom.unApplied));

            var pan = new TwoStageVector3 { applied = new Vector3(3, 4, 0), unApplied = new Vector3(3, 4, 0) };
            // The total (6, 8, 0) has length 10; clamped to length 5 it keeps its direction and
            // becomes (3, 4, 0). The same holds for the applied part after Apply.
            Assert.Equal(new Vector3(3, 4, 0), pan.GetClampedTotal(5));
            pan.Apply();
            pan.ClampApplied(5);
            Assert.Equal((new Vector3(3, 4, 0), Vector3.zero), (pan.applied, pan.unApplied));
        }
    }
}
