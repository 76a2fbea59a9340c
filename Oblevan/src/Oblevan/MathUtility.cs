/*
 * Vector and matrix helpers: signed angles and distances, conversion between DICOM and Unity axis
 * order, a rotation matrix about a pivot, and a relative float comparison.
 */
using UnityEngine;

namespace Oblevan
{
    public static class MathUtility
    {
        /// <summary>
        /// Projects both vectors onto the plane with normal n; atan2 of the cross and dot products
        /// then gives degrees in (-180, 180]. n must be unit length for the projection to be exact.
        /// Example: v1 along x, v2 along y and n along z give 90.
        /// </summary>
        public static float AngleSigned(Vector3 v1, Vector3 v2, Vector3 n)
        {
            v1 = (v1 - Vector3.Dot(v1, n) * n).normalized;
            v2 = (v2 - Vector3.Dot(v2, n) * n).normalized;
            return Mathf.Atan2(Vector3.Dot(n, Vector3.Cross(v1, v2)), Vector3.Dot(v1, v2)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Signed length of the step from v1 to v2 along d; d does not need to be unit length.
        /// </summary>
        public static float DirectedDistance(Vector3 v1, Vector3 v2, Vector3 d)
        {
            return Vector3.Dot(v2 - v1, d.normalized);
        }

        /// <summary>
        /// Ratio of v3's distance to v1 over its distance to v2; v3 equal to v2 gives infinity or
        /// NaN.
        /// </summary>
        public static float RelativeDistance(Vector3 v1, Vector3 v2, Vector3 v3)
        {
            return (v3 - v1).magnitude / (v3 - v2).magnitude;
        }

        /// <summary>
        /// Example: (1, 2, 3) becomes (2, 3, 1), and UnityToDicom turns it back into (1, 2, 3).
        /// </summary>
        public static Vector3 DicomToUnity(Vector3 v)
        {
            return new Vector3(v.y, v.z, v.x);
        }

        public static Vector3 UnityToDicom(Vector3 v)
        {
            return new Vector3(v.z, v.x, v.y);
        }

        /// <summary>
        /// Swaps x and y and keeps z and w; a new matrix is built on every read.
        /// </summary>
        public static Matrix4x4 PermutationMatrix { get 
            {
                Matrix4x4 matrix = Matrix4x4.zero;
                matrix.m01 = 1;
                matrix.m10 = 1;
                matrix.m22 = 1;
                matrix.m33 = 1;
                return matrix;
            }
        }

        /// <summary>
        /// Rotation about the point translation: m shifts by -translation, r rotates, and m.inverse
        /// shifts back, with Unity applying the rightmost factor first, so translation itself stays
        /// fixed.
        /// </summary>
        public static Matrix4x4 TransformationMatrix(Vector3 translation, Quaternion rotation)
        {
            Vector3 inverseTranslate = translation;
            Matrix4x4 m = Matrix4x4.identity;
            m.SetColumn(3, -inverseTranslate);
            // SetColumn widens the Vector3 to a Vector4 with w 0, which clears m33, so it is set
            // back to 1 here.
            m.m33 = 1;

            Matrix4x4 r = Matrix4x4.Rotate(rotation);

            return m.inverse * r * m;
        }

        /// <summary>
        /// Passes when the difference divided by the sum of magnitudes is below epsilon. Example:
        /// 100 and 101 with epsilon 0.01 give 1/201, about 0.005, so the result is true. Mathf.Sign
        /// returns 1 for zero, so zero against any negative value is false.
        /// </summary>
        public static bool Approximately(float a, float b, float epsilon)
        {
            // If signs differ, they are for sure unequal
            if (Mathf.Sign(a) != Mathf.Sign(b)) return false;

            if (a == b)
            {
                // Early out in fast case of identical floats.
                return true;
            }

            float diff = Mathf.Abs(a - b);
            float absA = Mathf.Abs(a);
            float absB = Mathf.Abs(b);

            if (a == 0 || b == 0 || (absA + absB) < float.Epsilon)
            {
                // If a or b is zero, or both are extremely close to it
                // relative error is less meaningful here
                return diff < (epsilon * float.Epsilon);
            }

            return (diff / (absA + absB) < epsilon);
        }
    }
}
