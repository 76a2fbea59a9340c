/*
 * A named line segment from start to end, with vector, length and direction derived on each read,
 * so they always reflect the current endpoints. The default axis runs from the origin to
 * Vector3.forward, giving length 1. FlipHandednessXY swaps x and y at both ends, so (1,2,3)
 * becomes (2,1,3).
 */
using UnityEngine;

namespace Oblevan
{
    [System.Serializable]
    public class Axis
    {
        public string name;
        public Vector3 start, end;
        public bool visible = true;
        public Vector3 vector
        {
            get
            {
                return end - start;
            }
        }
        public float length
        {
            get
            {
                return (end - start).magnitude;
            }
        }
        public Vector3 direction
        {
            get
            {
                return (end - start).normalized;
            }
        }

        public Axis()
        {
            this.name = string.Empty;

            this.start = Vector3.zero;
            this.end = Vector3.forward;
        }

        public Axis(Axis axis)
        {
            this.name = axis.name;

            this.start = axis.start;
            this.end = axis.end;
            this.visible = axis.visible;
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}", start, end);
        }

        public void FlipHandednessXY()
        {
            start = new Vector3(start.y, start.x, start.z);
            end = new Vector3(end.y, end.x, end.z);
        }
    }
}
