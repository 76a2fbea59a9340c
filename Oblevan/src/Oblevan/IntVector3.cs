/*
 * A plain integer x, y, z triple whose ToString prints, for example, (1,2,3).
 */
using System;

namespace Oblevan
{
    public struct IntVector3
    {
        public int x, y, z;

        public IntVector3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return String.Format("({0},{1},{2})", x, y, z);
        }
    }
}
