/*
 * Checks two file helpers: the LZ4 compression round trip and the seed point file reader.
 */
using System;
using System.IO;
using System.Linq;
using Oblevan;
using Oblevan.DMesh;
using UnityEngine;
using Xunit;
using Mesh = Oblevan.DMesh.Mesh;

namespace Oblevan.Tests
{
    public class StorageTests
    {
        static string TempFile(string name) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);

        [Fact]
        public void CompressedBytesComeBackThroughLz4()
        {
            // Every seventh byte varies and the rest are 3, so the data repeats enough to shrink;
            // decompression is given the original length.
            byte[] original = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7 == 0 ? i : 3)).ToArray();
            byte[] compressed = original.CompressBytes();
            Assert.True(compressed.Length < original.Length);
            Assert.Equal(original, FileIOUtility.DecompressBytes(compressed, original.Length));
        }

        [Fact]
        public void SeedFileSwapsTheFirstTwoCoordinates()
        {
            string path = TempFile(".txt");
            // Each line holds a region index and three coordinates. The reader swaps the first
            // two, so 10.5 20 30 becomes (20, 10.5, 30).
            File.WriteAllLines(path, new[] { "1 10.5 20 30", "2 -1 -2 -3.25" });
            var seeds = FileIOUtility.ReadSeedPointsFromFile(path);
            Assert.Equal(2, seeds.Count);
            Assert.Equal(1, seeds[0].regionIndex);
            Assert.Equal(new Vector3(20, 10.5f, 30), seeds[0].coords);
            Assert.Equal(new Vector3(-2, -1, -3.25f), seeds[1].coords);
        }
    }
}
