// Stand-in for fo-dicom (not served by the package registry): pixel data of the native transfer
// syntaxes, 16-bit grey-scale pixel access, windowed rendering, and (fo-dicom 5) decoding of the
// compressed syntaxes by handing the file to GDCM's gdcmconv (Debian package libgdcm-tools).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
#if FO5
using FellowOakDicom.IO.Buffer;
using FellowOakDicom.Imaging.Render;
#else
using Dicom.IO.Buffer;
using Dicom.Imaging.Render;
#endif

#if FO5
namespace FellowOakDicom.IO.Buffer
#else
namespace Dicom.IO.Buffer
#endif
{
    public interface IByteBuffer
    {
        byte[] Data { get; }
    }

    public class MemoryByteBuffer : IByteBuffer
    {
        public byte[] Data { get; }
        public MemoryByteBuffer(byte[] data) { Data = data; }
    }
}

#if FO5
namespace FellowOakDicom.Imaging
#else
namespace Dicom.Imaging
#endif
{
    public enum PixelRepresentation { Unsigned = 0, Signed = 1 }

    public enum PlanarConfiguration { Interleaved = 0, Planar = 1 }

    public sealed class PhotometricInterpretation
    {
        public string Value { get; }
        PhotometricInterpretation(string value) { Value = value; }
        public static readonly PhotometricInterpretation Monochrome1 = new PhotometricInterpretation("MONOCHROME1");
        public static readonly PhotometricInterpretation Monochrome2 = new PhotometricInterpretation("MONOCHROME2");
    }

    public class DicomImagingException : DicomException
    {
        public DicomImagingException(string message) : base(message) { }
    }

    /// <summary>The pixel module of a dataset and its frames (native syntaxes only).</summary>
    public class DicomPixelData
    {
        public DicomDataset Dataset { get; }

        DicomPixelData(DicomDataset dataset) { Dataset = dataset; }

        ushort Get(DicomTag tag, ushort defaultValue) => Dataset.Contains(tag) ? ((DicomElement)Dataset.Item(tag)).Get<ushort>(0) : defaultValue;
        void Set(DicomTag tag, ushort value) => Dataset.AddOrUpdate(DicomDataset.Create(tag, new[] { value }));

        public int Width => Get(DicomTag.Columns, 0);
        public int Height => Get(DicomTag.Rows, 0);
        public int NumberOfFrames => Dataset.Contains(DicomTag.NumberOfFrames) ? ((DicomElement)Dataset.Item(DicomTag.NumberOfFrames)).Get<int>(0) : 1;
        public ushort BitsAllocated => Get(DicomTag.BitsAllocated, 16);
        public ushort BitsStored { get => Get(DicomTag.BitsStored, BitsAllocated); set => Set(DicomTag.BitsStored, value); }
        public ushort HighBit { get => Get(DicomTag.HighBit, (ushort)(BitsStored - 1)); set => Set(DicomTag.HighBit, value); }
        public ushort SamplesPerPixel { get => Get(DicomTag.SamplesPerPixel, 1); set => Set(DicomTag.SamplesPerPixel, value); }
        public PixelRepresentation PixelRepresentation { get => (PixelRepresentation)Get(DicomTag.PixelRepresentation, 0); set => Set(DicomTag.PixelRepresentation, (ushort)value); }
        public PlanarConfiguration PlanarConfiguration { get => (PlanarConfiguration)Get(DicomTag.PlanarConfiguration, 0); set => Set(DicomTag.PlanarConfiguration, (ushort)value); }

        int FrameSize => Width * Height * SamplesPerPixel * (BitsAllocated / 8);

        /// <summary>The pixel data of a dataset; with newPixelData an empty pixel data element replaces any there.</summary>
        public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false)
        {
            if (newPixelData)
                dataset.AddOrUpdate(new DicomElement(DicomTag.PixelData, dataset.Contains(DicomTag.BitsAllocated) && ((DicomElement)dataset.Item(DicomTag.BitsAllocated)).Get<int>(0) <= 8 ? "OB" : "OW", new byte[0]));
            return new DicomPixelData(dataset);
        }

        public IByteBuffer GetFrame(int frame)
        {
            if (!(Dataset.Item(DicomTag.PixelData) is DicomElement element))
                throw new DicomImagingException("Encapsulated pixel data must be decoded first");
            if ((frame + 1) * FrameSize > element.Data.Length)
                throw new DicomImagingException($"Frame {frame} is outside the pixel data");
            var data = new byte[FrameSize];
            Buffer.BlockCopy(element.Data, frame * FrameSize, data, 0, FrameSize);
            return new MemoryByteBuffer(data);
        }

        public void AddFrame(IByteBuffer data)
        {
            int frames = Dataset.Item(DicomTag.PixelData) is DicomElement old && old.Data.Length > 0 ? NumberOfFrames + 1 : 1;
            byte[] existing = frames > 1 ? ((DicomElement)Dataset.Item(DicomTag.PixelData)).Data : new byte[0];
            Dataset.AddOrUpdate(new DicomElement(DicomTag.PixelData, BitsAllocated <= 8 ? "OB" : "OW", existing.Concat(data.Data).ToArray()));
            Dataset.AddOrUpdate(DicomDataset.Create(DicomTag.NumberOfFrames, new[] { frames }));
        }
    }

#if !FO5
    public interface IImage
    {
        int Width { get; }
        int Height { get; }
        /// <summary>ARGB pixels, row by row from the top.</summary>
        int[] Pixels { get; }
    }

    /// <summary>A grey-scale image rendered with the linear VOI window of DICOM PS3.3 C.11.2.1.2.</summary>
    public class DicomImage
    {
        readonly DicomDataset dataset;
        public double WindowWidth { get; set; }
        public double WindowCenter { get; set; }

        public DicomImage(DicomDataset dataset) { this.dataset = dataset; }

        class RenderedImage : IImage
        {
            public int Width { get; set; }
            public int Height { get; set; }
            public int[] Pixels { get; set; }
        }

        public IImage RenderImage(int frame = 0)
        {
            var pixelData = DicomPixelData.Create(dataset);
            IPixelData pixels = PixelDataFactory.Create(pixelData, frame);
            double slope = dataset.Get(DicomTag.RescaleSlope, 1.0), intercept = dataset.Get(DicomTag.RescaleIntercept, 0.0);
            bool inverse = dataset.Get(DicomTag.PhotometricInterpretation, "") == PhotometricInterpretation.Monochrome1.Value;
            var argb = new int[pixels.Width * pixels.Height];
            for (int i = 0; i < argb.Length; i++)
            {
                double value = pixels.GetPixel(i % pixels.Width, i / pixels.Width) * slope + intercept;
                double grey = (value - (WindowCenter - 0.5)) / Math.Max(WindowWidth - 1, 1) + 0.5;
                int level = (int)Math.Round(Math.Min(Math.Max(grey, 0), 1) * 255);
                if (inverse) level = 255 - level;
                argb[i] = unchecked((int)0xFF000000) | level << 16 | level << 8 | level;
            }
            return new RenderedImage { Width = pixels.Width, Height = pixels.Height, Pixels = argb };
        }
    }
#endif
}

#if FO5
namespace FellowOakDicom.Imaging.Render
{
    using FellowOakDicom.Imaging;
#else
namespace Dicom.Imaging.Render
{
    using Dicom.Imaging;
#endif

    public interface IPixelData
    {
        int Width { get; }
        int Height { get; }
        double GetPixel(int x, int y);
    }

    public class GrayscalePixelDataS16 : IPixelData
    {
        public int Width { get; }
        public int Height { get; }
        public short[] Data { get; }
        public GrayscalePixelDataS16(int width, int height, short[] data) { Width = width; Height = height; Data = data; }
        public double GetPixel(int x, int y) => Data[y * Width + x];
    }

    public class GrayscalePixelDataU16 : IPixelData
    {
        public int Width { get; }
        public int Height { get; }
        public ushort[] Data { get; }
        public GrayscalePixelDataU16(int width, int height, ushort[] data) { Width = width; Height = height; Data = data; }
        public double GetPixel(int x, int y) => Data[y * Width + x];
    }

    public static class PixelDataFactory
    {
        /// <summary>The 16-bit grey-scale pixels of one frame, with the bits above BitsStored sign-extended or masked.</summary>
        public static IPixelData Create(DicomPixelData pixelData, int frame)
        {
            if (pixelData.BitsAllocated != 16 || pixelData.SamplesPerPixel != 1)
                throw new DicomImagingException($"Unsupported pixel data: {pixelData.BitsAllocated} bits, {pixelData.SamplesPerPixel} samples");
            byte[] bytes = pixelData.GetFrame(frame).Data;
            int unused = 16 - pixelData.BitsStored;
            if (pixelData.PixelRepresentation == PixelRepresentation.Signed)
            {
                var data = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, data, 0, bytes.Length);
                for (int i = 0; unused > 0 && i < data.Length; i++) data[i] = (short)((short)(data[i] << unused) >> unused);
                return new GrayscalePixelDataS16(pixelData.Width, pixelData.Height, data);
            }
            var values = new ushort[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            for (int i = 0; unused > 0 && i < values.Length; i++) values[i] &= (ushort)(0xFFFF >> unused);
            return new GrayscalePixelDataU16(pixelData.Width, pixelData.Height, values);
        }
    }
}

#if FO5
namespace FellowOakDicom.Imaging.Codec
{
    public class DicomCodecException : DicomException
    {
        public DicomCodecException(string message) : base(message) { }
    }

    public static class DicomCodecExtensions
    {
        /// <summary>
        /// A copy in another native syntax. Compressed pixel data (JPEG, JPEG-LS, JPEG 2000, RLE) is
        /// decoded by gdcmconv --raw, from the libgdcm-tools package.
        /// </summary>
        public static DicomFile Clone(this DicomFile file, DicomTransferSyntax syntax)
        {
            if (!file.FileMetaInfo.TransferSyntax.IsEncapsulated) return file.WithSyntax(syntax);
            string input = Path.GetTempFileName(), output = Path.GetTempFileName();
            try
            {
                file.WithSyntax(file.FileMetaInfo.TransferSyntax).Save(input);
                var start = new ProcessStartInfo("gdcmconv", $"--raw \"{input}\" \"{output}\"") { UseShellExecute = false, RedirectStandardError = true };
                using (var process = Process.Start(start))
                {
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new DicomCodecException($"gdcmconv could not decode {file.FileMetaInfo.TransferSyntax}: {error}");
                }
                return DicomFile.Open(output).WithSyntax(syntax);
            }
            finally
            {
                File.Delete(input);
                File.Delete(output);
            }
        }
    }
}
#endif

#if !FO5
namespace Dicom.Imaging.Mathematics { internal static class NamespaceMarker { } }
namespace Dicom.Log { internal static class NamespaceMarker { } }
#endif
