using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    [Collection("Player")]
    public class MeasurementTests
    {
        const string Buttons = "click Canvas/mainView/manualMeasurementsPanel/content/";

        [Fact]
        public void TwoClicksOnTheModelMeasureALengthAndThreeClicksAnAngle()
        {
            Marking marking = AnalysedCase.Marked();
            AnalysedCase.Run();
            string top = marking.Click(1), bottom = marking.Click(-1);
            Play.Run("click Canvas/Tabs/mainViewTab", Buttons + "measureLengthButton", "frames 1", top, "frames 1", bottom, "frames 1");

            // The picked points lie under the clicks, seen from the 3D tab's camera; the text gives their distance.
            Camera camera = marking.view.GetComponent<CameraController>()._camera;
            Transform points = marking.view.transform.Find("measurementToolFor3DView/Radius Axis");
            Vector3 start = points.Find("RadiusStart").position, end = points.Find("RadiusEnd").position;
            string Click(Vector3 point) => $"mouse left {Mathf.RoundToInt(camera.WorldToScreenPoint(point).x)} {Mathf.RoundToInt(camera.WorldToScreenPoint(point).y)}";
            Assert.Equal((top, bottom), (Click(start), Click(end)));
            Assert.Equal(Vector3.Distance(start, end).ToString("f2") + " MM", marking.Text("measurementToolFor3DView/textValueTmPro"));
            Assert.Equal("LENGTH MEASURED :", marking.Text("typeOfValueTmPro"));

            // The angle tool picks on its screen canvas: 45 degrees between the first and the last click at the second.
            Play.Run(Buttons + "measureAngleButton", "frames 1", "mouse left 400 200", "frames 1", "mouse left 300 200", "frames 1", "mouse left 400 300", "frames 1");
            Assert.Equal("45.00°", marking.Text("angleMeasurementToolFor3DView/textValueUiTmPro"));
            Assert.Equal("ANGLE MEASURED :", marking.Text("typeOfValueTmPro"));
        }
    }
}
