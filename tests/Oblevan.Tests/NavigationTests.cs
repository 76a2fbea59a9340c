using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    public class NavigationRulesTests
    {
        [Fact]
        public void TwoStageValuesClampTheAppliedPartAndTheReadTotal()
        {
            var zoom = new TwoStageFloat { applied = 8, unApplied = 5 };
            Assert.Equal(10f, zoom.GetClampedTotal(0, 10));
            Assert.Equal(13f, (float)zoom);
            zoom.Apply();
            zoom.ClampApplied(1, 10);
            Assert.Equal((10f, 0f), (zoom.applied, zoom.unApplied));

            var pan = new TwoStageVector3 { applied = new Vector3(3, 4, 0), unApplied = new Vector3(3, 4, 0) };
            Assert.Equal(new Vector3(3, 4, 0), pan.GetClampedTotal(5));
            pan.Apply();
            pan.ClampApplied(5);
            Assert.Equal((new Vector3(3, 4, 0), Vector3.zero), (pan.applied, pan.unApplied));
        }
    }
}
