using System.Numerics;

namespace Oblevan.Dicom
{
    /// <summary>
    /// A decoded DICOM volume: voxel values slice after slice, their dimensions and size, the
    /// DICOM-to-patient transform and the metadata the decoder passes on.
    /// </summary>
    public class DicomImage<T> where T : struct
    {
        public T[] data;
        public Vector3Int voxelDimensions;
        public Vector3 voxelSize;
        public Matrix4x4 dicomToPatient;
        public string accessionNumber;
        public string patientName;
        public string patientID;
        public string bodyPart;
        public string laterality;
        public string imageID;

        public DicomImage(T[] data, Vector3Int voxelDimensions, Vector3 voxelSize, Matrix4x4 dicomToPatient,
            string accessionNumber, string patientName, string patientID, string bodyPart, string laterality, string imageID)
        {
            this.data = data;
            this.voxelDimensions = voxelDimensions;
            this.voxelSize = voxelSize;
            this.dicomToPatient = dicomToPatient;
            this.accessionNumber = accessionNumber;
            this.patientName = patientName;
            this.patientID = patientID;
            this.bodyPart = bodyPart;
            this.laterality = laterality;
            this.imageID = imageID;
        }
    }
}
