// Stand-in for fo-dicom (not served by the package registry): a DICOMDIR read with its directory
// records linked by their file offsets (root, next and lower-level records).
using System.Collections.Generic;
using System.Linq;

#if FO5
namespace FellowOakDicom.Media
#else
namespace Dicom.Media
#endif
{
    public class DicomDirectoryRecord : DicomDataset
    {
        internal DicomDirectoryRecord(DicomDataset item) : base(item) { }

        public string DirectoryRecordType => ((DicomElement)Item(DicomTag.DirectoryRecordType)).Text;

        public DicomDirectoryRecord NextDirectoryRecord { get; internal set; }

        public DicomDirectoryRecord LowerLevelDirectoryRecord { get; internal set; }

        public IEnumerable<DicomDirectoryRecord> LowerLevelDirectoryRecordCollection => DicomDirectory.Chain(LowerLevelDirectoryRecord);
    }

    public class DicomDirectory : DicomFile
    {
        public DicomDirectoryRecord RootDirectoryRecord { get; private set; }

        public IEnumerable<DicomDirectoryRecord> RootDirectoryRecordCollection => Chain(RootDirectoryRecord);

        internal static IEnumerable<DicomDirectoryRecord> Chain(DicomDirectoryRecord first)
        {
            for (var record = first; record != null; record = record.NextDirectoryRecord) yield return record;
        }

        public static new DicomDirectory Open(string fileName)
        {
            DicomDirectory directory = Read(new DicomDirectory(), fileName);
            IList<DicomDataset> items = ((DicomSequence)directory.Dataset.Item(DicomTag.DirectoryRecordSequence)).Items;
            Dictionary<long, DicomDirectoryRecord> records = items.ToDictionary(item => item.ItemOffset, item => new DicomDirectoryRecord(item));
            DicomDirectoryRecord At(DicomDataset dataset, DicomTag offsetTag)
            {
                uint offset = dataset.Contains(offsetTag) ? ((DicomElement)dataset.Item(offsetTag)).Get<uint>(0) : 0;
                return offset != 0 && records.TryGetValue(offset, out var record) ? record : null;
            }
            foreach (DicomDirectoryRecord record in records.Values)
            {
                record.NextDirectoryRecord = At(record, DicomTag.OffsetOfTheNextDirectoryRecord);
                record.LowerLevelDirectoryRecord = At(record, DicomTag.OffsetOfReferencedLowerLevelDirectoryEntity);
            }
            directory.RootDirectoryRecord = At(directory.Dataset, DicomTag.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
            return directory;
        }
    }
}
