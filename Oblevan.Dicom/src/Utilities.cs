// The decoder names the Unity value types without their namespace, and the linked
// Oblevan/src/DicomStructure.cs (`using Dicom;`) holds the decoder's fo-dicom 5 files.
global using Vector3Int = UnityEngine.Vector3Int;
global using Mathf = UnityEngine.Mathf;
global using DicomFile = FellowOakDicom.DicomFile;

namespace Oblevan.Dicom
{
    /// <summary>
    /// Helpers of the decoder's reading code.
    /// </summary>
    public static class Utilities
    {
        public static System.Numerics.Vector3 Cross(System.Numerics.Vector3 left, System.Numerics.Vector3 right)
        {
            return System.Numerics.Vector3.Cross(left, right);
        }
    }
}
