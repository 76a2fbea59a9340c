/*
 * Serializable data for a saved case: each osteotomy's saw, cut, wedge and bone placement values,
 * plus case-level patient and analysis fields. Vectors and rotations are stored as float arrays so
 * they serialize as plain JSON number lists. CaseDataJsonTemplate.Deserialize fills its nested
 * Data type from a JSON string through Json.NET.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Oblevan
{
    public class OsteotomyData
    {
        public string name;
        public bool reversed;
        public bool isSawPositioned;
        public bool useSecondaryAxis;
        public ModelType modelType;
        /// <summary>
        /// These saw size defaults are kept when the JSON has no matching key.
        /// </summary>
        public float virtualSawWidth = 5f;
        public float virtualSawThickness = .1f;
        public float virtualSawLength = 15f;
        public float[] virtualSawPosition;
        public float[] virtualSawRotation;
        public float virtualSawDepth;
        public float virtualSawCutOpening;
        public float virtualSawCutOpeningAngle;
        public float virtualSawCutPanAngle;
        public float virtualSawCutRollAngle;
        public float[] splitMeshPosition;
        public float splitMeshVerticalPos;
        public float splitMeshHorizontalPos;
        public float splitMeshDepth;
        public float wedgeWidth;
        public float wedgeAngle;
        public float[] sawContactEntryPoint;
        public float[] sawContactPoint;
        public float[] sawContactNormal;
        public float[] axisCutPoint;
        public float[] bonePosition;
        public float[] boneRotation;
    }

    [System.Serializable]
    public class CaseData
    {
        public string patientName;
        public string accessionNumber;
        public string bodyPart;
        public string laterality;
        public int analyzedLaterality;
        public long uncompressedImageSize;
        public List<ParsedLogEntry> analysisMessages;
        public OsteotomyData[] osteotomyStates;
        public int[] editedIndexes;
    }

    public class CaseDataJsonTemplate
    {
        public class Data
        {
            /// <summary>
            /// Starts as an empty list, so JSON without an analysisMessages key yields an empty
            /// list rather than null.
            /// </summary>
            public List<ParsedLogEntry> analysisMessages = new List<ParsedLogEntry>();
            public string patientName;
            public string accessionNumber;
            public string bodyPart;
            public string laterality;
            public int analyzedLaterality;
            public long uncompressedImageSize;
            public OsteotomyData[] osteotomyStates;
            public int[] editedIndexes;
        }

        /// <summary>
        /// Json.NET matches JSON keys to Data's public fields by name and, by default, ignores keys
        /// that have no matching field.
        /// </summary>
        public static Data Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<Data>(json);
        }
    }
}
