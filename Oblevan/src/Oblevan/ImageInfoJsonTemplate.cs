/*
 * Holds the shape of an image-info JSON document and turns its text into that shape with
 * Newtonsoft.Json, matching JSON keys to the public fields by name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Oblevan
{
    public class ImageInfoJsonTemplate
    {
        public class Data
        {
            public string meshFile;
            public List<int> nrncns;
            public List<float> drdcds;
            public List<float> dicomToPatient;
            public int uncompressedImageSize;
        }

        /// <summary>
        /// Keys absent from the text leave their fields null or zero rather than failing.
        /// </summary>
        public static ImageInfoJsonTemplate.Data Deserialize(string jsonText)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ImageInfoJsonTemplate.Data>(jsonText);
        }
    }
}
