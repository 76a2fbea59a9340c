/*
 * Extension methods on SlicePlaneOrientation that map an orientation to a unit normal and sort it
 * into the sagittal, axial or coronal family. The normal lookup indexes a six-entry table by the
 * enum's integer value, while the three family tests compare against named enum members.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;

namespace Oblevan
{
    public static class ApexPlaneOrientationHelper
    {
        /// <summary>
        /// Indices 0 and 1 give Vector3.right, 2 and 3 give Vector3.up, and 4 and 5 give
        /// Vector3.forward, so each pair of consecutive enum values shares one normal.
        /// </summary>
        private readonly static Vector3[] normalVectors =
        {
            Vector3.right,
            Vector3.right,
            Vector3.up,
            Vector3.up,
            Vector3.forward,
            Vector3.forward
        };

        public static Vector3 GetNormalVector(this SlicePlaneOrientation orientation)
        {
            // An orientation whose integer value lies outside 0..5 throws IndexOutOfRangeException
            // here.
            return normalVectors[(int)orientation];
        }

        public static bool IsSagittal(this SlicePlaneOrientation orientation) => (
            orientation == SlicePlaneOrientation.Sagittal_Left || 
            orientation == SlicePlaneOrientation.Sagittal_Right
        );

        public static bool IsAxial(this SlicePlaneOrientation orientation) => (
            orientation == SlicePlaneOrientation.Axial_Up ||
            orientation == SlicePlaneOrientation.Axial_Down
        );

        public static bool IsCoronal(this SlicePlaneOrientation orientation) => (
            orientation == SlicePlaneOrientation.Coronal_Anterior ||
            orientation == SlicePlaneOrientation.Coronal_Posterior
        );
    }
}
