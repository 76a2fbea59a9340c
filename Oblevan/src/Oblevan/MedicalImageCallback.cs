/*
 * Delegate that hands over a MedicalImage of short voxels.
 */
using Dicom;
using Dicom.Imaging;
using UnityEngine;
using static Oblevan.ConfigurationFiles;

namespace Oblevan
{
    public delegate void MedicalImageCallback(MedicalImage<short> image);
}
