/*
 * Delegate that reports DICOM directory progress as a single float.
 */
using Dicom;
using Dicom.Imaging;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Oblevan
{
    public delegate void DicomDirProgressCallback(float progress);
}
