// Stand-in for fo-dicom (not served by the package registry): tags, UIDs, transfer syntaxes and
// datasets with typed value access. The same source builds the fo-dicom 4 API (namespace Dicom,
// Get<T>) and, with FO5 defined, the fo-dicom 5 API (namespace FellowOakDicom, GetValue...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

#if FO5
namespace FellowOakDicom
#else
namespace Dicom
#endif
{
    public class DicomException : Exception
    {
        public DicomException(string message) : base(message) { }
    }

    public class DicomDataException : DicomException
    {
        public DicomDataException(string message) : base(message) { }
    }

    public sealed class DicomTag : IComparable<DicomTag>
    {
        static readonly Dictionary<uint, string> vrs = new Dictionary<uint, string>();

        public ushort Group { get; }
        public ushort Element { get; }

        public DicomTag(ushort group, ushort element) { Group = group; Element = element; }

        DicomTag(ushort group, ushort element, string vr) : this(group, element) { vrs[Key] = vr; }

        internal uint Key => ((uint)Group << 16) | Element;

        /// <summary>The dictionary VR of the tag, or null when the tag is not in this small dictionary.</summary>
        internal string DictionaryVR => vrs.TryGetValue(Key, out var vr) ? vr : null;

        public int CompareTo(DicomTag other) => Key.CompareTo(other.Key);
        public override bool Equals(object obj) => obj is DicomTag t && t.Key == Key;
        public override int GetHashCode() => (int)Key;
        public static bool operator ==(DicomTag a, DicomTag b) => a?.Key == b?.Key;
        public static bool operator !=(DicomTag a, DicomTag b) => !(a == b);
        public override string ToString() => $"({Group:X4},{Element:X4})";

        public static readonly DicomTag FileMetaInformationGroupLength = new DicomTag(0x0002, 0x0000, "UL");
        public static readonly DicomTag FileMetaInformationVersion = new DicomTag(0x0002, 0x0001, "OB");
        public static readonly DicomTag MediaStorageSOPClassUID = new DicomTag(0x0002, 0x0002, "UI");
        public static readonly DicomTag MediaStorageSOPInstanceUID = new DicomTag(0x0002, 0x0003, "UI");
        public static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010, "UI");
        public static readonly DicomTag ImplementationClassUID = new DicomTag(0x0002, 0x0012, "UI");
        public static readonly DicomTag OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity = new DicomTag(0x0004, 0x1200, "UL");
        public static readonly DicomTag DirectoryRecordSequence = new DicomTag(0x0004, 0x1220, "SQ");
        public static readonly DicomTag OffsetOfTheNextDirectoryRecord = new DicomTag(0x0004, 0x1400, "UL");
        public static readonly DicomTag OffsetOfReferencedLowerLevelDirectoryEntity = new DicomTag(0x0004, 0x1420, "UL");
        public static readonly DicomTag DirectoryRecordType = new DicomTag(0x0004, 0x1430, "CS");
        public static readonly DicomTag ReferencedFileID = new DicomTag(0x0004, 0x1500, "CS");
        public static readonly DicomTag SpecificCharacterSet = new DicomTag(0x0008, 0x0005, "CS");
        public static readonly DicomTag ImageType = new DicomTag(0x0008, 0x0008, "CS");
        public static readonly DicomTag InstanceCreationDate = new DicomTag(0x0008, 0x0012, "DA");
        public static readonly DicomTag InstanceCreationTime = new DicomTag(0x0008, 0x0013, "TM");
        public static readonly DicomTag SOPClassUID = new DicomTag(0x0008, 0x0016, "UI");
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018, "UI");
        public static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020, "DA");
        public static readonly DicomTag SeriesDate = new DicomTag(0x0008, 0x0021, "DA");
        public static readonly DicomTag ContentDate = new DicomTag(0x0008, 0x0023, "DA");
        public static readonly DicomTag AcquisitionDateTime = new DicomTag(0x0008, 0x002A, "DT");
        public static readonly DicomTag StudyTime = new DicomTag(0x0008, 0x0030, "TM");
        public static readonly DicomTag SeriesTime = new DicomTag(0x0008, 0x0031, "TM");
        public static readonly DicomTag ContentTime = new DicomTag(0x0008, 0x0033, "TM");
        public static readonly DicomTag AccessionNumber = new DicomTag(0x0008, 0x0050, "SH");
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060, "CS");
        public static readonly DicomTag ConversionType = new DicomTag(0x0008, 0x0064, "CS");
        public static readonly DicomTag Manufacturer = new DicomTag(0x0008, 0x0070, "LO");
        public static readonly DicomTag ReferringPhysicianName = new DicomTag(0x0008, 0x0090, "PN");
        public static readonly DicomTag StudyDescription = new DicomTag(0x0008, 0x1030, "LO");
        public static readonly DicomTag SeriesDescription = new DicomTag(0x0008, 0x103E, "LO");
        public static readonly DicomTag PerformingPhysicianName = new DicomTag(0x0008, 0x1050, "PN");
        public static readonly DicomTag ManufacturerModelName = new DicomTag(0x0008, 0x1090, "LO");
        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010, "PN");
        public static readonly DicomTag PatientID = new DicomTag(0x0010, 0x0020, "LO");
        public static readonly DicomTag PatientComments = new DicomTag(0x0010, 0x4000, "LT");
        public static readonly DicomTag BodyPartExamined = new DicomTag(0x0018, 0x0015, "CS");
        public static readonly DicomTag SliceThickness = new DicomTag(0x0018, 0x0050, "DS");
        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D, "UI");
        public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E, "UI");
        public static readonly DicomTag StudyID = new DicomTag(0x0020, 0x0010, "SH");
        public static readonly DicomTag SeriesNumber = new DicomTag(0x0020, 0x0011, "IS");
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013, "IS");
        public static readonly DicomTag ImagePositionPatient = new DicomTag(0x0020, 0x0032, "DS");
        public static readonly DicomTag ImageOrientationPatient = new DicomTag(0x0020, 0x0037, "DS");
        public static readonly DicomTag Laterality = new DicomTag(0x0020, 0x0060, "CS");
        public static readonly DicomTag ImageLaterality = new DicomTag(0x0020, 0x0062, "CS");
        public static readonly DicomTag PlanePositionSequence = new DicomTag(0x0020, 0x9113, "SQ");
        public static readonly DicomTag PlaneOrientationSequence = new DicomTag(0x0020, 0x9116, "SQ");
        public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002, "US");
        public static readonly DicomTag PhotometricInterpretation = new DicomTag(0x0028, 0x0004, "CS");
        public static readonly DicomTag PlanarConfiguration = new DicomTag(0x0028, 0x0006, "US");
        public static readonly DicomTag NumberOfFrames = new DicomTag(0x0028, 0x0008, "IS");
        public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010, "US");
        public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011, "US");
        public static readonly DicomTag PixelSpacing = new DicomTag(0x0028, 0x0030, "DS");
        public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100, "US");
        public static readonly DicomTag BitsStored = new DicomTag(0x0028, 0x0101, "US");
        public static readonly DicomTag HighBit = new DicomTag(0x0028, 0x0102, "US");
        public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103, "US");
        public static readonly DicomTag BurnedInAnnotation = new DicomTag(0x0028, 0x0301, "CS");
        public static readonly DicomTag WindowCenter = new DicomTag(0x0028, 0x1050, "DS");
        public static readonly DicomTag WindowWidth = new DicomTag(0x0028, 0x1051, "DS");
        public static readonly DicomTag RescaleIntercept = new DicomTag(0x0028, 0x1052, "DS");
        public static readonly DicomTag RescaleSlope = new DicomTag(0x0028, 0x1053, "DS");
        public static readonly DicomTag PixelMeasuresSequence = new DicomTag(0x0028, 0x9110, "SQ");
        public static readonly DicomTag PixelValueTransformationSequence = new DicomTag(0x0028, 0x9145, "SQ");
        public static readonly DicomTag DocumentTitle = new DicomTag(0x0042, 0x0010, "ST");
        public static readonly DicomTag EncapsulatedDocument = new DicomTag(0x0042, 0x0011, "OB");
        public static readonly DicomTag MIMETypeOfEncapsulatedDocument = new DicomTag(0x0042, 0x0012, "LO");
        public static readonly DicomTag VerificationFlag = new DicomTag(0x0040, 0xA493, "CS");
        public static readonly DicomTag ImageID = new DicomTag(0x0054, 0x0400, "SH");
        public static readonly DicomTag SharedFunctionalGroupsSequence = new DicomTag(0x5200, 0x9229, "SQ");
        public static readonly DicomTag PerFrameFunctionalGroupsSequence = new DicomTag(0x5200, 0x9230, "SQ");
        public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010, "OW");
    }

    public sealed partial class DicomUID
    {
        public string UID { get; }
        public DicomUID(string uid) { UID = uid; }
        public override string ToString() => UID;

        public static readonly DicomUID EncapsulatedPDFStorage = new DicomUID("1.2.840.10008.5.1.4.1.1.104.1");
    }

    public sealed class DicomTransferSyntax
    {
        public DicomUID UID { get; }
        public bool IsExplicitVR { get; }
        public bool IsBigEndian { get; }
        public bool IsEncapsulated { get; }

        static readonly List<DicomTransferSyntax> known = new List<DicomTransferSyntax>();

        DicomTransferSyntax(string uid, bool explicitVR = true, bool bigEndian = false, bool encapsulated = true)
        {
            UID = new DicomUID(uid);
            IsExplicitVR = explicitVR;
            IsBigEndian = bigEndian;
            IsEncapsulated = encapsulated;
            known.Add(this);
        }

        public override string ToString() => UID.UID;

        /// <summary>The known syntax with that UID (so known syntaxes compare by reference), else a new encapsulated one.</summary>
        public static DicomTransferSyntax Parse(string uid) =>
            known.FirstOrDefault(ts => ts.UID.UID == uid) ?? new DicomTransferSyntax(uid);

        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2", false, false, false);
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1", true, false, false);
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = new DicomTransferSyntax("1.2.840.10008.1.2.2", true, true, false);
        public static readonly DicomTransferSyntax JPEGProcess1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.50");
        public static readonly DicomTransferSyntax JPEGProcess2_4 = new DicomTransferSyntax("1.2.840.10008.1.2.4.51");
        public static readonly DicomTransferSyntax JPEGProcess14 = new DicomTransferSyntax("1.2.840.10008.1.2.4.57");
        public static readonly DicomTransferSyntax JPEGProcess14SV1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.70");
        public static readonly DicomTransferSyntax JPEGLSLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.80");
        public static readonly DicomTransferSyntax JPEGLSNearLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.81");
        public static readonly DicomTransferSyntax JPEG2000Lossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.90");
        public static readonly DicomTransferSyntax JPEG2000Lossy = new DicomTransferSyntax("1.2.840.10008.1.2.4.91");
        public static readonly DicomTransferSyntax RLELossless = new DicomTransferSyntax("1.2.840.10008.1.2.5");
    }

    public abstract class DicomItem
    {
        public DicomTag Tag { get; }
        protected DicomItem(DicomTag tag) { Tag = tag; }
    }

    /// <summary>An element with its value bytes, always held in little endian order.</summary>
    public class DicomElement : DicomItem
    {
        internal string VR { get; }
        internal byte[] Data { get; }

        internal DicomElement(DicomTag tag, string vr, byte[] data) : base(tag) { VR = vr; Data = data; }

        internal static bool IsString(string vr) => "AE AS CS DA DS DT IS LO LT PN SH ST TM UC UI UR UT".Contains(vr);

        internal static int ValueSize(string vr)
        {
            switch (vr)
            {
                case "US": case "SS": case "OW": case "AT": return 2;
                case "UL": case "SL": case "FL": case "OF": case "OL": return 4;
                case "FD": case "OD": return 8;
                default: return 1;
            }
        }

        /// <summary>The whole string value, without the padding.</summary>
        internal string Text => Encoding.UTF8.GetString(Data).TrimEnd('\0', ' ');

        /// <summary>The values: strings for the string VRs, numbers for the binary ones.</summary>
        internal object[] Values()
        {
            if (IsString(VR))
            {
                string text = Text;
                if (text.Length == 0) return new object[0];
                if (VR == "LT" || VR == "ST" || VR == "UT" || VR == "UR") return new object[] { text };
                return text.Split('\\').Select(s => (object)s.Trim(' ', '\0')).ToArray();
            }
            int size = ValueSize(VR);
            var values = new object[Data.Length / size];
            for (int i = 0; i < values.Length; i++)
            {
                int p = i * size;
                switch (VR)
                {
                    case "US": case "OW": values[i] = BitConverter.ToUInt16(Data, p); break;
                    case "SS": values[i] = BitConverter.ToInt16(Data, p); break;
                    case "UL": case "OL": case "AT": values[i] = BitConverter.ToUInt32(Data, p); break;
                    case "SL": values[i] = BitConverter.ToInt32(Data, p); break;
                    case "FL": case "OF": values[i] = BitConverter.ToSingle(Data, p); break;
                    case "FD": case "OD": values[i] = BitConverter.ToDouble(Data, p); break;
                    default: values[i] = Data[p]; break;
                }
            }
            return values;
        }

        internal static object Convert(object value, Type type)
        {
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(string)) return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is string s)
            {
                if (type == typeof(decimal)) return decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                return System.Convert.ChangeType(double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            }
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value as T: an array type gives all values (raw bytes for byte[]), a string with index -1
        /// the whole string, anything else the value at the index.
        /// </summary>
        internal T Get<T>(int index)
        {
            if (typeof(T) == typeof(byte[]) && !IsString(VR)) return (T)(object)Data.ToArray();
            object[] values = Values();
            if (typeof(T).IsArray)
            {
                Type elementType = typeof(T).GetElementType();
                Array array = Array.CreateInstance(elementType, values.Length);
                for (int i = 0; i < values.Length; i++) array.SetValue(Convert(values[i], elementType), i);
                return (T)(object)array;
            }
            if (index == -1 && typeof(T) == typeof(string) && IsString(VR)) return (T)(object)Text.Trim(' ', '\0');
            if (index == -1) index = 0;
            if (index >= values.Length) throw new DicomDataException($"Index {index} is out of range for {Tag} with {values.Length} values");
            return (T)Convert(values[index], typeof(T));
        }

        internal int Count => IsString(VR) ? Values().Length : Data.Length / ValueSize(VR);

        internal static DicomElement Create<T>(DicomTag tag, string vr, T[] values)
        {
            if (IsString(vr))
            {
                string text = string.Join("\\", values.Select(v => Format(v, vr)));
                return new DicomElement(tag, vr, Encoding.UTF8.GetBytes(text));
            }
            if (values is byte[] bytes) return new DicomElement(tag, vr, bytes.ToArray());
            var data = new List<byte>();
            foreach (T value in values)
            {
                switch (vr)
                {
                    case "US": case "OW": data.AddRange(BitConverter.GetBytes(System.Convert.ToUInt16(value))); break;
                    case "SS": data.AddRange(BitConverter.GetBytes(System.Convert.ToInt16(value))); break;
                    case "UL": case "OL": case "AT": data.AddRange(BitConverter.GetBytes(System.Convert.ToUInt32(value))); break;
                    case "SL": data.AddRange(BitConverter.GetBytes(System.Convert.ToInt32(value))); break;
                    case "FL": case "OF": data.AddRange(BitConverter.GetBytes(System.Convert.ToSingle(value))); break;
                    case "FD": case "OD": data.AddRange(BitConverter.GetBytes(System.Convert.ToDouble(value))); break;
                    default: data.Add(System.Convert.ToByte(value)); break;
                }
            }
            return new DicomElement(tag, vr, data.ToArray());
        }

        static string Format(object value, string vr)
        {
            switch (value)
            {
                case DateTime time when vr == "DA": return time.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                case DateTime time when vr == "TM": return time.ToString("HHmmss.ffffff", CultureInfo.InvariantCulture);
                case DateTime time: return time.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }
    }

    public class DicomSequence : DicomItem
    {
        public IList<DicomDataset> Items { get; } = new List<DicomDataset>();
        public DicomSequence(DicomTag tag, params DicomDataset[] items) : base(tag) { foreach (var item in items) Items.Add(item); }
    }

    /// <summary>Encapsulated (compressed) pixel data: the fragments after the offset table.</summary>
    public class DicomFragmentSequence : DicomItem
    {
        internal List<byte[]> Fragments { get; } = new List<byte[]>();
        internal DicomFragmentSequence(DicomTag tag) : base(tag) { }
    }

    public class DicomDataset : IEnumerable<DicomItem>
    {
        internal readonly SortedDictionary<DicomTag, DicomItem> items = new SortedDictionary<DicomTag, DicomItem>();

        /// <summary>File offset of the item that held this dataset, when it was read from a sequence.</summary>
        internal long ItemOffset { get; set; }

        public DicomDataset() { }

        public DicomDataset(IEnumerable<DicomItem> items) { foreach (var item in items) AddOrUpdate(item); }

        public IEnumerator<DicomItem> GetEnumerator() => items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Contains(DicomTag tag) => items.ContainsKey(tag);

        internal void AddOrUpdate(DicomItem item) => items[item.Tag] = item;

        internal DicomItem Item(DicomTag tag) =>
            items.TryGetValue(tag, out var item) ? item : throw new DicomDataException($"Tag: {tag} not found in dataset");

        /// <summary>Adds an element with the tag's dictionary VR; datasets as values make a sequence.</summary>
        public DicomDataset Add<T>(DicomTag tag, params T[] values)
        {
            if (Contains(tag)) throw new DicomDataException($"A DICOM item with tag {tag} already exists in the dataset");
            AddOrUpdate(Create(tag, values));
            return this;
        }

        internal static DicomItem Create<T>(DicomTag tag, T[] values)
        {
            if (values is DicomDataset[] datasets) return new DicomSequence(tag, datasets);
            return DicomElement.Create(tag, tag.DictionaryVR ?? "UN", values);
        }

        T Value<T>(DicomTag tag, int index)
        {
            DicomItem item = Item(tag);
            if (item is DicomSequence && typeof(T) == typeof(DicomSequence)) return (T)(object)item;
            if (item is DicomElement element) return element.Get<T>(index);
            throw new DicomDataException($"Tag: {tag} cannot be read as {typeof(T).Name}");
        }

        bool IsEmpty(DicomTag tag) => !items.TryGetValue(tag, out var item) || (item is DicomElement element && element.Count == 0);

#if FO5
        public T GetValue<T>(DicomTag tag, int index) => Value<T>(tag, index);

        public T[] GetValues<T>(DicomTag tag) => Value<T[]>(tag, 0);

        public T GetSingleValue<T>(DicomTag tag)
        {
            if (Item(tag) is DicomElement element && element.Count != 1)
                throw new DicomDataException($"Tag: {tag} has {element.Count} values, not one");
            return Value<T>(tag, 0);
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) =>
            IsEmpty(tag) || ((DicomElement)items[tag]).Count != 1 ? defaultValue : Value<T>(tag, 0);

        public DicomSequence GetSequence(DicomTag tag) => Item(tag) as DicomSequence ?? throw new DicomDataException($"Tag: {tag} is not a sequence");
#else
        public T Get<T>(DicomTag tag) => Value<T>(tag, -1);

        public T Get<T>(DicomTag tag, int n) => Value<T>(tag, n);

        public T Get<T>(DicomTag tag, T defaultValue) => Get(tag, -1, defaultValue);

        public T Get<T>(DicomTag tag, int n, T defaultValue)
        {
            if (IsEmpty(tag)) return defaultValue;
            if (items[tag] is DicomElement element && !typeof(T).IsArray && Math.Max(n, 0) >= element.Count) return defaultValue;
            return Value<T>(tag, n);
        }
#endif
    }
}
