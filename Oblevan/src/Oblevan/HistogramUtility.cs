/*
 * Histogram helpers that can be chained: BinCounts puts values into equal-width bins, Normalize
 * turns counts into fractions of numValues, and CumulativeDistribution takes running sums. Applied
 * to normalized bins, the running sums form a cumulative distribution that ends at 1 when every
 * value was counted.
 */
using UnityEngine;

namespace Oblevan
{
    public static class HistogramUtility
    {
        /// <summary>
        /// Bin width is (max - min) / numBins, and a value equal to max is moved into the last bin.
        /// Example: min 0, max 10, 5 bins puts 3 in bin 1 and 10 in bin 4. Values outside [min,
        /// max] give an index out of range and throw.
        /// </summary>
        public static int[] BinCounts(float[] data, int numBins, float min, float max)
        {
            float binStrides = (max - min) / numBins;
            int[] binCounts = new int[numBins];

            foreach (float value in data)
            {
                int bin = Mathf.FloorToInt((value - min) / binStrides);
                if (bin == numBins) bin--;
                binCounts[bin]++;
            }

            return binCounts;
        }

        public static float[] Normalize(int[] counts, int numValues)
        {
            int binCount = counts.Length;
            float[] normalizedBins = new float[binCount];

            for (int i = 0; i < binCount; i++)
            {
                normalizedBins[i] = (float)counts[i] / numValues;
            }

            return normalizedBins;
        }

        /// <summary>
        /// Needs at least one bin, since counts[0] is read directly.
        /// </summary>
        public static float[] CumulativeDistribution(float[] counts)
        {
            int binCount = counts.Length;
            float[] result = new float[binCount];

            result[0] = counts[0];
            for (int i = 1; i < binCount; i++)
            {
                result[i] = result[i - 1] + counts[i];
            }

            return result;
        }
    }
}
