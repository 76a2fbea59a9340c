/*
 * Extension methods that flatten Unity vectors and matrices into arrays, join arrays into strings
 * with a separator, and add line breaks and indentation to JsonUtility output. The int[] and
 * float[] FormatToString overloads format with the invariant culture, so decimals always use a
 * dot. The generic overload relies on each element's default ToString, which follows the current
 * culture.
 */
using System.Globalization;
using UnityEngine;

namespace Oblevan
{
    public static class ConversionUtility
    {
        private const string defaultSeparator = ", ";
        public static float[] ToFloatArray(this Vector3 v)
        {
            return new float[] { v.x, v.y, v.z };
        }

        public static int[] ToIntArray(this Vector3Int v)
        {
            return new int[] { v.x, v.y, v.z };
        }

        /// <summary>
        /// Reads the 16 entries through Matrix4x4's single index, which runs column by column, so
        /// result[0..3] holds the first column.
        /// </summary>
        public static float[] ToFloatArray(this Matrix4x4 mat)
        {
            var result = new float[16];

            for (var i = 0; i < 16; i++)
            {
                result[i] = mat[i];
            }

            return result;
        }

        /// <summary>
        /// C# picks the non-generic int[] and float[] overloads for those element types, so other
        /// types end up here; a null element adds nothing to the string.
        /// </summary>
        public static string FormatToString<T>(this T[] array, string separator = defaultSeparator)
        {
            string result = "";
            int arrayLength = array.Length;
            for (var i = 0; i < arrayLength; i++)
            {
                result += array[i];
                if(i<arrayLength-1)
                {
                    result += separator;
                }
            }

            return result;
        }

        public static string FormatToString(this int[] array, string separator = defaultSeparator)
        {
            string result = "";
            int arrayLength = array.Length;
            for (var i = 0; i < arrayLength; i++)
            {
                result += array[i].ToString(CultureInfo.InvariantCulture);
                if (i < arrayLength - 1)
                {
                    result += separator;
                }
            }

            return result;
        }

        /// <summary>
        /// Example: {1.5f, 2f} gives "1.5, 2" whatever the current culture is.
        /// </summary>
        public static string FormatToString(this float[] array, string separator = defaultSeparator)
        {
            string result = "";
            int arrayLength = array.Length;
            for (var i = 0; i < arrayLength; i++)
            {
                result += array[i].ToString(CultureInfo.InvariantCulture);
                if (i < arrayLength - 1)
                {
                    result += separator;
                }
            }

            return result;
        }

        /// <summary>
        /// Scans JsonUtility's single-line output and inserts newlines, tabs and spaces as it goes.
        /// Because the string grows during the loop, i is moved past inserted text where needed so
        /// no character is handled twice. Characters inside quoted strings are skipped, and commas
        /// inside arrays do not start new lines.
        /// </summary>
        public static string ToBetterJson(this object obj)
        {
            string result = JsonUtility.ToJson(obj);

            int tabCount = 0;
            bool isArray = false;
            bool isString = false;

            for (int i = 0; i < result.Length; i++)
            {
                if(isString)
                {
                    if(result[i]=='"')
                    {
                        isString = false;
                    }
                    continue;
                }

                switch(result[i])
                {
                    case '{':
                        tabCount++;
                        // Text inserted after i is passed over by the loop; newlines and tabs
                        // match no case, so they are skipped.
                        result = result.Insert(i + 1, "\n" + new string('\t', tabCount));
                        break;

                    case '}':
                        tabCount--;
                        result = result.Insert(i + 1, "\n" + new string('\t', tabCount));
                        // The first insert goes after the brace and this one goes before it; i
                        // then steps forward onto the brace so the loop moves past it.
                        result = result.Insert(i, "\n" + new string('\t', tabCount));
                        // The text inserted before the brace is one newline plus tabCount tabs,
                        // which is tabCount + 1 characters. Example: with tabCount 1 the brace
                        // moves from i to i + 2, and i follows it.
                        i += tabCount + 1;
                        break;

                    case ':':
                        result = result.Insert(i + 1, " ");
                        result = result.Insert(i, " ");
                        // Two spaces are inserted and i lands on the inserted space before the
                        // colon; i++ moves it back onto the colon, and the loop's own step then
                        // skips the space after it.
                        i++;
                        break;

                    case ',':
                        // Commas between array elements keep the elements on one line.
                        if(!isArray)
                            result = result.Insert(i + 1, "\n" + new string('\t', tabCount));
                        break;

                    case '[':
                        isArray = true;
                        break;

                    case ']':
                        isArray = false;
                        break;

                    case '"':
                        // Everything from here to the next quote is skipped by the isString check
                        // at the top of the loop.
                        isString = true;
                        break;
                }
            }

            return result;
        }
    }
}
