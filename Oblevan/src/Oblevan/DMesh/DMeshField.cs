/*
 * Describes one labelled field of a DMeshObject as an element count, an element size in bytes and
 * the raw bytes. Helpers marshal strings, single structs and struct arrays into that form, and
 * bufferSize (count times size) is what DMeshObject sums and what DMeshConvert copies.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace Oblevan.DMesh
{
    public class DMeshField
    {
        public string label;
        public int count;
        public int size;
        public byte[] buffer;

        public int bufferSize => count * size;
        public FieldInfo info => new FieldInfo()
        {
            label = label,
            count = count,
            size = size
        };

        public DMeshField(string label, int count, int size, byte[] buffer)
        {
            this.label = label;
            this.count = count;
            this.size = size;
            this.buffer = buffer;
        }

        #region Static Creators

        /// <summary>
        /// Strings are stored as ASCII with one byte per character, so count equals the string
        /// length and size is 1.
        /// </summary>
        public static DMeshField NameField(string name)
            => new DMeshField("name", name.Length, 1, System.Text.Encoding.ASCII.GetBytes(name));

        public static DMeshField StringField(string name, string value)
            => new DMeshField(name, value.Length, 1, System.Text.Encoding.ASCII.GetBytes(value));

        /// <summary>
        /// Marshals one struct into a byte array of its marshalled size; for example, a long gives
        /// count 1 and size 8. The array is pinned while StructureToPtr writes into it and is
        /// released afterwards.
        /// </summary>
        public static DMeshField ValueField<T>(string label, T value) where T : struct
        {
            var size = Marshal.SizeOf(value);
            var bytes = new byte[size];
            var gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            Marshal.StructureToPtr(value, gcHandle.AddrOfPinnedObject(), false);

            gcHandle.Free();

            return new DMeshField(label, 1, size, bytes);
        }

        /// <summary>
        /// Writes the elements back to back. The element size is taken from values[0], so the array
        /// needs at least one element.
        /// </summary>
        public static DMeshField ArrayField<T>(string label, T[] values) where T : struct
        {
            var len = values.Length;
            var size = Marshal.SizeOf(values[0]);
            var bytes = new byte[len * size];
            var gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            var ptr = gcHandle.AddrOfPinnedObject();

            for (int i = 0; i < len; i++)
            {
                Marshal.StructureToPtr(values[i], ptr, false);                
                ptr += size;
            }

            gcHandle.Free();

            return new DMeshField(label, len, size, bytes);
        }

        /// <summary>
        /// Marshals the Vector3 elements at 12 bytes each and then restates the field as floats.
        /// Two vectors give count 6 and size 4, which is still 24 bytes.
        /// </summary>
        public static DMeshField Vector3ArrayField(string label, Vector3[] values)
        {
            var field = ArrayField(label, values);
            field.count *= 3;
            field.size = 4;
            return field;
        }

        #endregion
    }
}
