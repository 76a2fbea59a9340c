/*
 * An integer voxel position with an attached value; Distance and ToString use only the
 * coordinates.
 */
using UnityEngine;

namespace Oblevan
{
    public struct DicomPoint
    {
        public int x;
        public int y;
        public int z;
        public int value;

        public DicomPoint(int x, int y, int z, int value = 0)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.value = value;
        }

        /// <summary>
        /// Euclidean distance computed in double precision, so (0,0,0) to (3,4,0) gives 5.
        /// </summary>
        public float Distance(DicomPoint other)
        {
            float x = this.x - other.x;
            float y = this.y - other.y;
            float z = this.z - other.z;
            return (float)System.Math.Sqrt(System.Math.Pow(y, 2) + System.Math.Pow(x, 2) + System.Math.Pow(z, 2));
        }

        public override string ToString()
        {
            return string.Format("({0},{1},{2})", x, y, z);
        }
    }
}
