/*
 * Describes the layout of a second image-info JSON format and reads it with Newtonsoft.Json into
 * Data, whose asset, offset and buffer fields use the small object types declared after it.
 */
using System.Collections.Generic;

namespace Oblevan
{
    public class LannedexImageInfoJsonTemplate
    {
        public class Data
        {
            /// <summary>
            /// The lower-case type names have no effect on parsing; only field names are matched
            /// against the JSON keys, so renaming a field leaves its key unread.
            /// </summary>
            public asset asset;
            public string coordinateSystem;
            public string frameOfReferenceUID;
            public List<int> pixelResolution;
            public List<float> pixelSpacing;
            public string pixelSize;
            public string pixelOrigin;
            public List<float> volumeSize;
            public string byteOrder;
            public offset offset;
            public buffer buffer;
        }

        /// <summary>
        /// Unknown JSON keys are ignored and missing ones leave fields null, so any of these lists
        /// may come back null.
        /// </summary>
        public static LannedexImageInfoJsonTemplate.Data Deserialize(string jsonText)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<LannedexImageInfoJsonTemplate.Data>(jsonText);
        }
    }

    public class asset
    {
        public string version;
        public string generator;
        public string copyright;
    }

    public class offset
    {
        public List<float> translation;
        public List<float> rotation;
        public List<float> rotationXDir;
        public List<float> rotationYDir;
        public List<float> scale;
    }

    public class buffer
    {
        public int byteLength;
        public string uri;
    }
}
