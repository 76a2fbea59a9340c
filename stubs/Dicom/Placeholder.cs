namespace Dicom { }
