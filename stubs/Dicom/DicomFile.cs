// Stand-in for fo-dicom (not served by the package registry): DICOM Part-10 files read and written
// for real (explicit/implicit VR little endian, explicit VR big endian, sequences, encapsulated pixel data).
using System;
using System.IO;
using System.Linq;
using System.Text;
#if FO5
using FellowOakDicom.IO;
#else
using Dicom.IO;
#endif

#if FO5
namespace FellowOakDicom.IO
#else
namespace Dicom.IO
#endif
{
    public interface IFileReference
    {
        string Name { get; }
    }

    internal class FileReference : IFileReference
    {
        public string Name { get; }
        public FileReference(string name) { Name = name; }
    }
}

#if FO5
namespace FellowOakDicom
#else
namespace Dicom
#endif
{
#if FO5
    public enum FileReadOption { Default, ReadAll, ReadLargeOnDemand, SkipLargeTags }
#endif

    public class DicomFileException : DicomException
    {
        public DicomFileException(string message) : base(message) { }
    }

    public class DicomFileMetaInformation : DicomDataset
    {
        public DicomTransferSyntax TransferSyntax
        {
            get => DicomTransferSyntax.Parse(((DicomElement)Item(DicomTag.TransferSyntaxUID)).Text);
            set => AddOrUpdate(Create(DicomTag.TransferSyntaxUID, new[] { value.UID.UID }));
        }
    }

    public class DicomFile
    {
        internal const string ImplementationClassUID = "2.25.173394187145410399180409823786411251723";

        public DicomFileMetaInformation FileMetaInfo { get; protected set; } = new DicomFileMetaInformation();
        public DicomDataset Dataset { get; protected set; }
        public IFileReference File { get; protected set; }

        public DicomFile() { Dataset = new DicomDataset(); }

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
            FileMetaInfo.TransferSyntax = DicomTransferSyntax.ExplicitVRLittleEndian;
        }

        public static bool HasValidHeader(string path)
        {
            using (var stream = System.IO.File.OpenRead(path))
            {
                var head = new byte[132];
                return stream.Read(head, 0, 132) == 132 && Encoding.ASCII.GetString(head, 128, 4) == "DICM";
            }
        }

#if FO5
        public static DicomFile Open(string fileName, FileReadOption readOption = FileReadOption.Default) => Read(new DicomFile(), fileName);
#else
        public static DicomFile Open(string fileName) => Read(new DicomFile(), fileName);
#endif

        protected static T Read<T>(T file, string fileName) where T : DicomFile
        {
            byte[] bytes = System.IO.File.ReadAllBytes(fileName);
            if (bytes.Length < 132 || Encoding.ASCII.GetString(bytes, 128, 4) != "DICM")
                throw new DicomFileException($"Not a valid DICOM file: {fileName}");
            var meta = new DicomFileMetaInformation();
            int pos = new DicomParser(bytes, true, false).ReadDataset(meta, 132, bytes.Length, true);
            DicomTransferSyntax syntax = meta.TransferSyntax;
            var dataset = new DicomDataset();
            new DicomParser(bytes, syntax.IsExplicitVR, syntax.IsBigEndian).ReadDataset(dataset, pos, bytes.Length, false);
            file.FileMetaInfo = meta;
            file.Dataset = dataset;
            file.File = new FileReference(fileName);
            return file;
        }

#if FO5
        public void Save(string fileName)
#else
        public void Save(string fileName, object options = null)
#endif
        {
            DicomTransferSyntax syntax = FileMetaInfo.TransferSyntax;
            FileMetaInfo.AddOrUpdate(new DicomElement(DicomTag.FileMetaInformationVersion, "OB", new byte[] { 0, 1 }));
            foreach (var (metaTag, tag) in new[] { (DicomTag.MediaStorageSOPClassUID, DicomTag.SOPClassUID), (DicomTag.MediaStorageSOPInstanceUID, DicomTag.SOPInstanceUID) })
                if (Dataset.Contains(tag)) FileMetaInfo.AddOrUpdate(DicomDataset.Create(metaTag, new[] { ((DicomElement)Dataset.Item(tag)).Text }));
            FileMetaInfo.AddOrUpdate(DicomDataset.Create(DicomTag.ImplementationClassUID, new[] { ImplementationClassUID }));
            FileMetaInfo.items.Remove(DicomTag.FileMetaInformationGroupLength);

            var meta = new MemoryStream();
            new DicomWriter(meta, true, false).WriteDataset(FileMetaInfo);
            FileMetaInfo.AddOrUpdate(DicomDataset.Create(DicomTag.FileMetaInformationGroupLength, new[] { (uint)meta.Length }));

            using (var stream = System.IO.File.Create(fileName))
            {
                stream.Write(new byte[128], 0, 128);
                stream.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
                new DicomWriter(stream, true, false).WriteDataset(FileMetaInfo);
                new DicomWriter(stream, syntax.IsExplicitVR, syntax.IsBigEndian).WriteDataset(Dataset);
            }
            File = new FileReference(fileName);
        }

        /// <summary>A copy that holds the same dataset under another (native) transfer syntax.</summary>
        internal DicomFile WithSyntax(DicomTransferSyntax syntax)
        {
            var copy = new DicomFile(new DicomDataset(Dataset)) { File = File };
            foreach (var item in FileMetaInfo) copy.FileMetaInfo.AddOrUpdate(item);
            copy.FileMetaInfo.TransferSyntax = syntax;
            return copy;
        }
    }

    internal static class Vr
    {
        internal static bool HasLongLength(string vr) => "OB OD OF OL OW SQ UC UN UR UT OV SV UV".Contains(vr);

        /// <summary>Swaps the byte order of each value of a binary VR (big endian to little and back).</summary>
        internal static byte[] Swap(string vr, byte[] data)
        {
            int size = DicomElement.IsString(vr) ? 1 : DicomElement.ValueSize(vr);
            if (size == 1) return data;
            var swapped = data.ToArray();
            for (int i = 0; i + size <= swapped.Length; i += size) Array.Reverse(swapped, i, size);
            return swapped;
        }
    }

    internal class DicomParser
    {
        const uint Undefined = 0xFFFFFFFF;
        readonly byte[] bytes;
        readonly bool explicitVR, bigEndian;

        internal DicomParser(byte[] bytes, bool explicitVR, bool bigEndian)
        {
            this.bytes = bytes;
            this.explicitVR = explicitVR;
            this.bigEndian = bigEndian;
        }

        ushort U16(int p) => bigEndian ? (ushort)(bytes[p] << 8 | bytes[p + 1]) : (ushort)(bytes[p] | bytes[p + 1] << 8);
        uint U32(int p) => bigEndian ? (uint)U16(p) << 16 | U16(p + 2) : U16(p) | (uint)U16(p + 2) << 16;

        /// <summary>Reads elements into the dataset up to end or an item delimiter; returns the position after them.</summary>
        internal int ReadDataset(DicomDataset dataset, int pos, int end, bool metaOnly)
        {
            while (pos < end)
            {
                ushort group = U16(pos), element = U16(pos + 2);
                if (metaOnly && group != 0x0002) return pos;
                if (group == 0xFFFE)
                {
                    pos += 8;
                    if (element == 0xE00D) return pos;
                    continue;
                }
                var tag = new DicomTag(group, element);
                string vr;
                uint length;
                if (explicitVR)
                {
                    vr = Encoding.ASCII.GetString(bytes, pos + 4, 2);
                    if (Vr.HasLongLength(vr)) { length = U32(pos + 8); pos += 12; }
                    else { length = U16(pos + 6); pos += 8; }
                }
                else
                {
                    length = U32(pos + 4);
                    pos += 8;
                    vr = tag.DictionaryVR ?? (length == Undefined ? "SQ" : "UN");
                }

                if (tag == DicomTag.PixelData && length == Undefined)
                {
                    var fragments = new DicomFragmentSequence(tag);
                    bool offsetTable = true;
                    while (U16(pos + 2) != 0xE0DD)
                    {
                        int size = (int)U32(pos + 4);
                        if (!offsetTable) fragments.Fragments.Add(Slice(pos + 8, size));
                        offsetTable = false;
                        pos += 8 + size;
                    }
                    pos += 8;
                    dataset.AddOrUpdate(fragments);
                }
                else if (vr == "SQ" || length == Undefined)
                {
                    var sequence = new DicomSequence(tag);
                    int sequenceEnd = length == Undefined ? bytes.Length : pos + (int)length;
                    while (pos < sequenceEnd)
                    {
                        int itemStart = pos;
                        uint itemLength = U32(pos + 4);
                        pos += 8;
                        if (U16(itemStart + 2) == 0xE0DD) break;
                        var item = new DicomDataset { ItemOffset = itemStart };
                        pos = ReadDataset(item, pos, itemLength == Undefined ? bytes.Length : pos + (int)itemLength, false);
                        sequence.Items.Add(item);
                    }
                    dataset.AddOrUpdate(sequence);
                }
                else
                {
                    byte[] data = Slice(pos, (int)length);
                    dataset.AddOrUpdate(new DicomElement(tag, vr, bigEndian ? Vr.Swap(vr, data) : data));
                    pos += (int)length;
                }
            }
            return pos;
        }

        byte[] Slice(int pos, int length)
        {
            var data = new byte[length];
            Buffer.BlockCopy(bytes, pos, data, 0, length);
            return data;
        }
    }

    internal class DicomWriter
    {
        readonly BinaryWriter writer;
        readonly bool explicitVR, bigEndian;

        internal DicomWriter(Stream stream, bool explicitVR, bool bigEndian)
        {
            writer = new BinaryWriter(stream);
            this.explicitVR = explicitVR;
            this.bigEndian = bigEndian;
        }

        void U16(ushort value) => writer.Write(bigEndian ? (ushort)(value >> 8 | value << 8) : value);
        void U32(uint value) { if (bigEndian) { U16((ushort)(value >> 16)); U16((ushort)value); } else writer.Write(value); }

        void Header(ushort group, ushort element, string vr, uint length)
        {
            U16(group);
            U16(element);
            if (!explicitVR || group == 0xFFFE) { U32(length); return; }
            writer.Write(Encoding.ASCII.GetBytes(vr));
            if (Vr.HasLongLength(vr)) { U16(0); U32(length); }
            else U16((ushort)length);
        }

        internal void WriteDataset(DicomDataset dataset)
        {
            foreach (DicomItem item in dataset)
            {
                ushort group = item.Tag.Group, element = item.Tag.Element;
                switch (item)
                {
                    case DicomSequence sequence:
                        Header(group, element, "SQ", 0xFFFFFFFF);
                        foreach (DicomDataset child in sequence.Items)
                        {
                            Header(0xFFFE, 0xE000, null, 0xFFFFFFFF);
                            WriteDataset(child);
                            Header(0xFFFE, 0xE00D, null, 0);
                        }
                        Header(0xFFFE, 0xE0DD, null, 0);
                        break;
                    case DicomFragmentSequence fragments:
                        Header(group, element, "OB", 0xFFFFFFFF);
                        Header(0xFFFE, 0xE000, null, 0);
                        foreach (byte[] fragment in fragments.Fragments)
                        {
                            Header(0xFFFE, 0xE000, null, (uint)(fragment.Length + fragment.Length % 2));
                            writer.Write(fragment);
                            if (fragment.Length % 2 == 1) writer.Write((byte)0);
                        }
                        Header(0xFFFE, 0xE0DD, null, 0);
                        break;
                    case DicomElement value:
                        byte[] data = bigEndian ? Vr.Swap(value.VR, value.Data) : value.Data;
                        bool pad = data.Length % 2 == 1;
                        Header(group, element, value.VR, (uint)(data.Length + (pad ? 1 : 0)));
                        writer.Write(data);
                        if (pad) writer.Write(value.VR == "UI" || !DicomElement.IsString(value.VR) ? (byte)0 : (byte)' ');
                        break;
                }
            }
            writer.Flush();
        }
    }
}
