using System.Linq;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// Convenience functions for manipulating/formatting string variables.
    /// </summary>
    public static class StringUtility
    {
        /// <summary>
        /// Replaces the last instance of a string with a given replacement string.
        /// </summary>
        public static string ReplaceLastOccurrence(string source, string replace, string replacement)
        {
            // Ordinal-versus-culture rules follow string.LastIndexOf(string), which is
            // culture-sensitive. Example: ("a.b.c", ".", "-") gives "a.b-c".
            int index  = source.LastIndexOf(replace);
            if (index == -1)
                return source;
            else
                return source.Remove(index, replace.Length).Insert(index, replacement);
        }

        /// <summary>
        /// Checks whether an e-mail address is formatted correctly.
        /// </summary>
        public static bool IsValidEmailAddress(string address)
        {
            if (!address.Contains('@'))
                return false;
            
            int compIndex   = address.IndexOf('@');
            string subS     = address.Substring(compIndex + 1);
            if (!subS.Contains('.'))
                return false;
            
            int indX        = subS.IndexOf('.');
            if (subS.Substring(indX + 1).Length >= 2)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the full product name for the current product.
        /// </summary>
        public static string GetProductName()
        {
            switch (ProductManager.productName)
            {
                case ProductName.CMF:
                    return "Bonelogic CMF Orbita";
                case ProductName.Leg:
                case ProductName.Shoulder:
                    return "Bonelogic® 2.0";
            }

            return "Bonelogic® 2.0";
        }

        /// <summary>
        /// Formats the Dmesh name to remove any underscores and proper capitalization.
        /// </summary>
        public static string FormatDMeshName(string dmeshNameString)
        {
            // Handle the case of repair staple
            string formattedString = null;
            // Last throws on an empty string, and a null name throws too.
            char val = dmeshNameString.Last();
            if (char.IsDigit(val))
            {
                // Only the final character is read, so a name ending in "12" becomes "2nd"
                // followed by the name with only that last digit removed; 11 to 13 get no special
                // suffix.
                int.TryParse(val.ToString(), out int staple);
                string suffix;
                switch (staple)
                {
                    case 1:
                        suffix = "st";
                        break;
                    case 2:
                        suffix = "nd";
                        break;
                    case 3:
                        suffix = "rd";
                        break;
                    default:
                        suffix = "th";
                        break;
                }

                // Moves the ordinal to the front. Example: "RepairStaple2" gives
                // "2ndRepairStaple", then after spacing "2nd Repair Staple".
                formattedString = staple.ToString() + suffix + dmeshNameString.Substring(0, dmeshNameString.Length - 1);
            }
            else
            {
                formattedString = dmeshNameString;
            }

            // Spacing runs before underscore removal, so "Left_Femur" becomes "Left_ Femur" and
            // then "Left Femur".
            formattedString = AddSpacesToString(formattedString);
            formattedString = RemoveUnderscoresFromString(formattedString);

            return formattedString;
        }

        /// <summary>
        /// Formats the string to insert a space before any capital letter.
        /// </summary>
        public static string AddSpacesToString(string source)
            => string.Concat(source.Select(x => char.IsUpper(x) ? " " + x.ToString() : x.ToString())).TrimStart(' ');

        /// <summary>
        /// Returns a copy of this string instance, where the underscore character is replaced by an empty string.
        /// </summary>
        public static string RemoveUnderscoresFromString(string source)
            => source.Replace("_", string.Empty);

        /// <summary>
        /// Returns the correct Image file name depending on whether or not the application is a cloud build.
        /// </summary>
        public static string GetImageFileName()
            => ProductManager.isCloudBuild ? $"image.lz4" : $"image.dimage";
    }
}
