using UnityEngine;

/// <summary>
/// A helper class that represents a 3-dimensional classic point, compatible with serialization.
/// </summary>
namespace Oblevan { 
    [System.Serializable]
    public class Point {
        public string name;
        public Vector3 point;
        public bool visible = true;

        public override string ToString() {
            return string.Format("{0}", point);
        }

        /// <summary>
        /// Swaps x and y and leaves z unchanged. Calling it twice restores the original point.
        /// </summary>
        public void FlipHandednessXY()
        {
            point = new Vector3(point.y, point.x, point.z);
        }
    }
}
