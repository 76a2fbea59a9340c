/*
 * File helpers for image data: a raw dump of image samples, parsing seed points from a text file,
 * and LZ4 compression and decompression of byte arrays with the time logged to the Unity console.
 * Given a null array, compression and decompression log an error and return null instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using K4os.Compression.LZ4;
using LZ4;

namespace Oblevan
{
    public static class FileIOUtility
    {
        /// <summary>
        /// Writes the sample array as raw bytes in memory order, in batches of up to 32768 bytes,
        /// replacing any existing file. Example: 100000 shorts are 200000 bytes, written as six
        /// full batches and one of 3392.
        /// </summary>
        public static void WriteToBinary(MedicalImage<short> image, string path)
        {
            int count = Buffer.ByteLength(image.data);

            using (FileStream stream = File.Open(path, FileMode.Create))
            {
                int currentIndex = 0;
                while (currentIndex < count)
                {
                    int batchSize = Mathf.Min(32768, count - currentIndex);
                    byte[] currentBatch = new byte[batchSize];
                    Buffer.BlockCopy(image.data, currentIndex, currentBatch, 0, batchSize);
                    stream.Write(currentBatch, 0, batchSize);
                    currentIndex += batchSize;
                }
            }
        }


        /// <summary>
        /// Each line needs at least four space-separated fields: a region index, then three
        /// coordinates, with the second and third fields swapped into x and y. Example: "3 10 20
        /// 30" gives region 3 and coords (20, 10, 30). A line with fewer fields throws.
        /// </summary>
        public static List<SeedPoint> ReadSeedPointsFromFile(string filePath)
        {
            List<SeedPoint> result = new List<SeedPoint>();
            using (StreamReader streamReader = new StreamReader(filePath))
            {
                while (!streamReader.EndOfStream)
                {
                    string[] splitPoint = streamReader.ReadLine().Split(' ');
                    SeedPoint seedPoint = new SeedPoint();
                    seedPoint.regionIndex = Convert.ToInt32(splitPoint[0]);
                    seedPoint.coords = new Vector3(float.Parse(splitPoint[2], CultureInfo.InvariantCulture), float.Parse(splitPoint[1], CultureInfo.InvariantCulture), float.Parse(splitPoint[3], CultureInfo.InvariantCulture));
                    result.Add(seedPoint);
                }
            }
            return result;
        }

        public static byte[] CompressBytes(this byte[] bytes)
        {
            if (bytes != null)
            {
                Stopwatch compressionWatch = new Stopwatch();
                compressionWatch.Start();
                // Uses the fastest LZ4 level. Decompression has to be given the original length,
                // so the caller must keep bytes.Length.
                byte[] compressedImageBytes = LZ4Encoder.Compress(bytes, 0, bytes.Length, LZ4Level.L00_FAST);
                UnityEngine.Debug.Log("Compression took " + compressionWatch.Elapsed.Seconds + "." + compressionWatch.Elapsed.Milliseconds + "s");
                return compressedImageBytes;
            }
            else
            {
                UnityEngine.Debug.LogError("Attempting to compress an empty byte array");
                return null;
            }
        }

        /// <summary>
        /// targetLength must be the exact uncompressed size recorded when the data was compressed.
        /// </summary>
        public static byte[] DecompressBytes(byte[] bytes, int targetLength)
        {
            if (bytes != null)
            {
                Stopwatch decompressionWatch = new Stopwatch();
                decompressionWatch.Start();
                byte[] decompressedImageBytes = LZ4Decoder.Decompress(bytes, 0, 0, targetLength);
                UnityEngine.Debug.Log("Decompression took " + decompressionWatch.Elapsed.Seconds + "." + decompressionWatch.Elapsed.Milliseconds + "s");
                return decompressedImageBytes;
            }
            else
            {
                UnityEngine.Debug.LogError("Attempting to decompress an empty byte array");
                return null;
            }
        }
    }
}
