// Stand-in for fo-dicom 4 (not served by the package registry): placeholder until the reading core lands.
namespace Dicom
{
    public class DicomDataset { }
}
