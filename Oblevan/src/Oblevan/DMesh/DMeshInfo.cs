/*
 * Plain descriptions of a field (label, element count, element size) and of an object (label, byte
 * offset, its fields). ToString trims labels because DMesh pads them with spaces.
 */
namespace Oblevan.DMesh
{
    public struct FieldInfo
    {
        public string label;
        public int count;
        public int size;

        public int bufferLength => count * size;

        public override string ToString()
        {
            return string.Format("DMesh Field Info [{0}: {1}, {2}]", label.Trim(), count, size);
        }
    }

    public struct ObjectInfo
    {
        public string label;
        public int offset;
        public FieldInfo[] fields;

        public override string ToString()
        {
            return string.Format("DMesh Object Info [{0}: offset {1}, {2} fields]", label.Trim(), offset, fields.Length);
        }
    }
}
