/*
 * Groups DMeshFields under an object label. bufferLength is its DMesh byte size: an 8-byte field
 * count, plus each field's 32-byte info block and data.
 */
using System.Linq;

namespace Oblevan.DMesh
{
    public class DMeshObject
    {
        public string label;
        public DMeshField[] fields;

        public int fieldCount => fields.Length;
        public int bufferLength =>
            DMesh.INT_SIZE + fieldCount * DMesh.FIELD_INFO_LENGTH + fields.Sum(@field => @field.bufferSize);

        public DMeshObject (string _label, params DMeshField[] _fields)
        {
            label = _label;
            fields = _fields;
        }
    }
}
