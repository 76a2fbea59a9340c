/*
 * Packs DMeshObjects into one byte array in the DMesh layout. The header holds an 8-byte
 * identifier, the format version, the object count, one 24-byte entry per object (a space-padded
 * ASCII label and the object's absolute byte offset) and a 2-byte checksum over everything before
 * it. Each object's data follows: its field count, then for each field a 32-byte info block
 * (label, count, size) and the raw field bytes. Integers go through BitConverter, so they are in
 * the machine's byte order, and Writer.Write sends the result straight to a file.
 */
using System.Text;
using System;
using System.Linq;

namespace Oblevan.DMesh
{
    public static class DMesh
    {
        /// <summary>
        /// Byte sizes of the layout's parts: OBJECT_INFO_LENGTH is LABEL_LENGTH plus INT_SIZE, and
        /// FIELD_INFO_LENGTH is a label plus two integers.
        /// </summary>
        public const int CHECKSUM_SIZE = 2;
        public const int INT_SIZE = 8;
        public const int LABEL_LENGTH = 16;
        public const int OBJECT_INFO_LENGTH = 24;
        public const int FIELD_INFO_LENGTH = 32;

        public const long LOWEST_SUPPORTED_VERSION = 0;
        public const long CURRENT_VERSION = 2;
        private static readonly byte[] ID_BYTES = { 146, (byte)'.', (byte)'D', (byte)'M', (byte)'e', (byte)'s', (byte)'h', 0x1A };
        /// <summary>
        /// Reinterprets the eight ID_BYTES as a long, so ToBytes writes the same bytes back in
        /// their original order.
        /// </summary>
        public static long DMESH_ID_SEQUENCE => BitConverter.ToInt64(ID_BYTES, 0);

        /// <summary>
        /// Pads with spaces to exactly 16 characters so every encoded label fills its fixed slot.
        /// Longer labels throw InvalidOperationException instead of being cut.
        /// </summary>
        public static string Labelize(string label)
        {
            if (label.Length > LABEL_LENGTH)
                throw new InvalidOperationException(string.Format("Label must at most {0} characters long", LABEL_LENGTH));                
            return label.PadRight(LABEL_LENGTH);
        }

        /// <summary>
        /// Fletcher-16 style checksum over the first length bytes: both running sums stay modulo
        /// 255, and the result puts sum2 in the high byte and sum1 in the low byte. For bytes {1,
        /// 2}, sum1 goes 1 then 3 and sum2 goes 1 then 4, giving (4 &lt;&lt; 8) | 3 = 1027.
        /// </summary>
        public static ushort ComputeChecksum(byte[] buffer, long length)
        {
            ushort sum1 = 0;
            ushort sum2 = 0;
            for (int i = 0; i < length; i++)
            {
                sum1 = (ushort)((sum1 + buffer[i]) % 255);
                sum2 = (ushort)((sum1 + sum2) % 255);
            }
            return (ushort)((sum2 << 8) | sum1);
        }
    }

    public static class DMeshConvert
    {
        public static byte[] ToByteArray(params DMeshObject[] dObjects)
        {
            // For n objects the header is 24 + 24n + 2 bytes, so 2 objects give 74. Object data
            // starts right after it.
            int infoLength = dObjects.Length * (DMesh.LABEL_LENGTH + DMesh.INT_SIZE);
            int headerLength = DMesh.INT_SIZE * 3 + infoLength + DMesh.CHECKSUM_SIZE;
            // The array is sized from each object's bufferLength, which has to match exactly what
            // the loop below writes for each object.
            int bufferLength = dObjects.Sum(@object => @object.bufferLength);
            byte[] destination = new byte[headerLength + bufferLength];

            // Write DMeshID and version
            destination.Insert(0, DMesh.DMESH_ID_SEQUENCE.ToBytes());
            destination.Insert(DMesh.INT_SIZE, DMesh.CURRENT_VERSION.ToBytes());

            // Write number of objects
            destination.Insert(16, ((long)dObjects.Length).ToBytes());

            // Compute object information while writing to buffer, and calculate checksum           
            int infoIndex = 24;
            // objectIndex starts at the end of the header, so the offset written into each info
            // entry is an absolute position in the returned array.
            int objectIndex = headerLength;
            foreach (var dObject in dObjects)
            {
                // Write Object Info                
                destination.Insert(infoIndex, DMesh.Labelize(dObject.label).ToBytes()); 
                infoIndex += DMesh.LABEL_LENGTH;
                destination.Insert(infoIndex, ((long)objectIndex).ToBytes()); 
                infoIndex += DMesh.INT_SIZE;

                // Write Object Data
                destination.Insert(objectIndex, ((long)dObject.fieldCount).ToBytes()); 
                objectIndex += DMesh.INT_SIZE;
                foreach (var dField in dObject.fields)
                {
                    destination.Insert(objectIndex, dField.info.ToBytes()); objectIndex += DMesh.FIELD_INFO_LENGTH;
                    destination.Insert(objectIndex, dField.buffer); objectIndex += dField.bufferSize;
                }
            }
            // The checksum covers the ID, version, count and all info entries, but not the object
            // data. After the loop infoIndex equals headerLength - 2, so the two checksum bytes
            // land right after the last entry.
            var checksum = BitConverter.GetBytes(DMesh.ComputeChecksum(destination, headerLength - DMesh.CHECKSUM_SIZE));            
            destination.Insert(infoIndex, checksum);
            return destination;
        }

        private static byte[] ToBytes(this long value)
            => BitConverter.GetBytes(value);

        private static byte[] ToBytes(this string value)
            => Encoding.ASCII.GetBytes(value);

        /// <summary>
        /// Builds the 32-byte field info block: the padded label, then count and size as 8-byte
        /// integers.
        /// </summary>
        private static byte[] ToBytes(this FieldInfo info)
        {
            byte[] bytes = new byte[DMesh.FIELD_INFO_LENGTH];
            bytes.Insert(0, DMesh.Labelize(info.label).ToBytes());
            bytes.Insert(DMesh.LABEL_LENGTH, ((long)info.count).ToBytes());
            bytes.Insert(DMesh.LABEL_LENGTH + DMesh.INT_SIZE, ((long)info.size).ToBytes());
            return bytes;
        }

        private static void Insert(this byte[] destination, int begin, byte[] source)
            => Buffer.BlockCopy(source, 0, destination, begin, source.Length);
    }

    public static class Writer
    {
        [Obsolete("Use DMeshConvert.ToDMeshFormat and File.WriteAllBytesSeparately. See source.")]
        public static void Write(string path, params DMeshObject[] dObjects)
        {
            System.IO.File.WriteAllBytes(path, DMeshConvert.ToByteArray(dObjects));
        }
    }
}
