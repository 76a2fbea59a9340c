/*
 * Points along the transform's negative up axis; setting direction rotates the object to match.
 */
using UnityEngine;

namespace Oblevan
{
    public class Cursor3DPointer : Cursor3D
    {
        public Vector3 direction
        {
            get { return -transform.up; }
            set { transform.up = -value; }
        }
    }
}
