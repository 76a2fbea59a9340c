/*
 * Serializable pair of an image type name and its DICOM SOP Class UID.
 */
using System;

namespace Oblevan
{
    [Serializable]
    public struct ImageType
    {
        public string Name;
        public string SOPClassUID;
    }
}
