using System;
using K4os.Compression.LZ4;

namespace LZ4
{
    /// <summary>
    /// Encoder for LZ4 compression
    /// </summary>
    public class LZ4Encoder
    {
        /// <summary>
        /// Compress buffer using LZ4, extracting it to it's own buffer
        /// </summary>
        /// <param name="source">Buffer to compress</param>
        /// <param name="sourceIndex">Index in buffer to start from</param>
        /// <param name="sourceLength">Length to compress</param>
        /// <param name="level">LZ4 compression level</param>
        public static byte[] Compress(byte[] source, int sourceIndex, int sourceLength, LZ4Level level)
        {
            // Since we're compressing into our own buffer, figure out our max length 
            // and allocate the buffer.
            int maxLength = LZ4Codec.MaximumOutputSize(sourceLength);
            // The buffer is sized to the worst-case output for sourceLength, so the encoder is
            // never handed too little room. Encode is given this whole buffer from offset 0 with
            // capacity maxLength, so the trimming below can copy realLength bytes starting at 0.
            // When realLength equals maxLength, this same array is returned with no copy, so
            // callers may get either this buffer or a fresh, exactly sized one.
            byte[] outBuffer = new byte[maxLength];

            // Then encode the byte array. 
            // This actually returns the number of bytes encoded, which is unlikely to be the same 
            // as the maximum output size.

            int realLength = LZ4Codec.Encode(
                source, sourceIndex, 
                sourceLength, outBuffer, 0, maxLength,
                level);

            // Check if the size of our array is equal to the max size.
            
            // We check for case equality, because if the lengths are equal then there's no need
            // to do any extra allocation or copying.
            if(realLength == maxLength)
            {
                // If so, just return the out buffer.
                return outBuffer;
            }
            else
            {
                // Allocate a new array - this time, of real length.
                byte[] realBuffer = new byte[realLength];
                
                // If so, then we need to transfer the data from the oversized outBuffer array to the new exactly sized realBuffer.
                Buffer.BlockCopy(outBuffer, 0, realBuffer, 0, realLength);

                // And return the new buffer.
                return realBuffer;
            }
        }
    }
    /// <summary>
    /// Decoder for LZ4 compression
    /// </summary>
    public class LZ4Decoder 
    {
        /// <summary>
        /// Decompress a an LZ4 compressed buffer.
        /// </summary>
        /// <param name="source">Compressed source data buffer</param>
        /// <param name="sourceIndex">Source data offset</param>
        /// <param name="targetIndex">Target data offset</param>
        /// <param name="targetLength">Expected length of decompressed data</param>
        public static byte[] Decompress(byte[] source, int sourceIndex, int targetIndex, int targetLength) 
        {
            // First allocate the new out buffer
            byte[] outBuffer = new byte[targetLength];

            // Then grab the length of what we want to decompress
            int maxLength = source.Length - sourceIndex;

            // Now perform decode using the K4OS lz4 decoder
            // This actually returns the number of bytes decoded, which is unlikely to be the same as as targetLength
            int realLength = LZ4Codec.Decode(
                source, sourceIndex, // source and source offset
                maxLength, // length of the source
                outBuffer, targetIndex, // output and output offset
                targetLength); // target length

            // As in the encode function above, we check to see if the lengths match
            if(realLength == targetLength)
            {
                // If so, just return the buffer.
                return outBuffer;
            }
            else
            {
                // If not, reallocate the new buffer, this time with the real length.
                byte[] realBuffer = new byte[realLength];

                // And transfer the bytes we need to the new output buffer
                Buffer.BlockCopy(outBuffer, 0, realBuffer, 0, realLength);

                // Return the new reallocated buffer
                return realBuffer;
            }
        }
    }
}
