/// Shows the coordinate system surrounding an object
using UnityEngine;
namespace Oblevan
{
    /// <summary>
    /// Draws three long lines extending out from the origin indicating the
    /// x (red), y (green) and z (blue) axes of the coordinate systemss space
    /// it is defined in.
    /// </summary>
    public class CoordinateSystemDisplay : MonoBehaviour
    {
        /// <summary>
        /// Each axis line is 20 units long in the object's local space.
        /// </summary>
        private const float size = 20f;
        void Start()
        {
            Axis x = new Axis { name = "x", start = Vector3.zero, end = Vector3.right * size };
            Axis y = new Axis { name = "y", start = Vector3.zero, end = Vector3.up * size };
            Axis z = new Axis { name = "z", start = Vector3.zero, end = Vector3.forward * size };

            // The axes are built once at Start, so they follow the transform afterwards but ignore
            // later changes to size or colour.
            AxisUtility.BuildWorldAxisDisplay(x, gameObject.transform, xColor, 0f);
            AxisUtility.BuildWorldAxisDisplay(y, gameObject.transform, yColor, 0f);
            AxisUtility.BuildWorldAxisDisplay(z, gameObject.transform, zColor, 0f);
        }

        private readonly Color xColor = new Color32(255, 50, 50, 255);
        private readonly Color yColor = new Color32(50, 255, 50, 255);
        private readonly Color zColor = new Color32(50, 50, 255, 255);
    }
}
