/*
 * Small array helpers: copying a subrange, joining elements into a comma-separated string, joining
 * two arrays that may be null, and an equality comparer that matches float arrays by content. Each
 * method builds a new result and does not modify its inputs.
 */
using Oblevan.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan
{
    public static class ArrayUtility
    {
        /// <summary>
        /// Copies from begin up to but not including end, after both longs are cast to int.
        /// Example: begin 2, end 5 gives a three-element array holding indexes 2, 3 and 4.
        /// </summary>
        public static T[] Slice<T>(this T[] array, long begin, long end)
        {
            int length = (int)end - (int)begin;
            T[] result = new T[length];
            Array.Copy(array, (int)begin, result, 0, length);
            return result;
        }
        /// <summary>
        /// Puts ", " between elements but not after the last one, so an empty array gives an empty
        /// string.
        /// </summary>
        public static string ArrayToString<T>(T[] array)
        {
            string output = "";
            for (int i = 0; i < array.Length; i++)
            {
                output += array[i].ToString();
                if (i < array.Length - 1) output += ", ";
            }
            return output;
        }

        /// <summary>
        /// A null input counts as empty, so Combine(null, b) returns a new copy of b. The result is
        /// null only when both inputs are null.
        /// </summary>
        public static T[] Combine<T>(T[] first, T[] second)
        {
            // Return null if both are null
            if (first == null && second == null) return null;

            // Determine total size
            int total = 0;
            if (first != null) total += first.Length;
            if (second != null) total += second.Length;

            T[] merged = new T[total];
            int mergedTail = 0;

            if (first != null)
            {
                Array.Copy(first, 0, merged, mergedTail, first.Length);
                mergedTail += first.Length;
            }

            if (second != null)
            {
                Array.Copy(second, 0, merged, mergedTail, second.Length);
            }

            return merged;
        }

        /// <summary>
        /// Compares arrays by their element values in order rather than by reference, so two
        /// separate arrays with equal contents act as the same key in a dictionary or set.
        /// </summary>
        public class FloatArrayComparer : EqualityComparer<float[]>
        {
            public override bool Equals(float[] left, float[] right)
            {
                if (left == right) return true;
                if (left == null || right == null) return false;
                return left.SequenceEqual(right);
            }

            public override int GetHashCode(float[] obj)
            {
                // Folds the element hashes with seed 17 and multiplier 23, so element order
                // affects the result.
                return obj.Aggregate(17, (res, item) => res * 23 + item.GetHashCode());
            }
        }
    }
}
