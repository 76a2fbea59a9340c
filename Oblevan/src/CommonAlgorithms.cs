/*
 * Wraps a native library of volume-image routines for MedicalImage<short> data: Gaussian
 * smoothing, marching-cubes surface extraction, resampling, seeded block segmentation and noise
 * removal. Most wrappers pin managed arrays with fixed and pass voxel counts with columns taken
 * from voxelDimensions.y and rows from voxelDimensions.x. Results come back through
 * pointer-to-pointer out parameters that the native side fills, and those buffers are copied
 * element by element into managed arrays before being released with freeArrayMemory, so the copy
 * must always come before the free. ResampleImage replaces fields of the image and RemoveNoise
 * returns nothing; the other wrappers return new objects.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using Oblevan;

public static class CommonAlgorithms
{
    /// <summary>
    /// Library name that DllImport resolves for every native entry point below; the platform loader
    /// adds its own prefix and extension.
    /// </summary>
    private const string dllName = "CommonAlgorithms";

    /// <summary>
    /// Result of SegmentImageBlock: a flat label array for one box of voxels, plus that box's start
    /// index and size, each as three values filled by that method; labels.Length equals the product
    /// of the three sizes.
    /// </summary>
    public class SegmentedImageBlock
    {
        public short[] labels;
        public long[] blockStart;
        public long[] blockSizes;

        public SegmentedImageBlock(short[] labels, long[] blockStart, long[] blockSizes)
        {
            this.labels = labels;
            this.blockStart = blockStart;
            this.blockSizes = blockSizes;
        }
    }

    /// <summary>
    /// Both lengths come back as counts of array elements, not of vertices or triangles, and the
    /// vertex array holds three floats per vertex. EPS is 0.0001 whenever a C# caller leaves it
    /// out.
    /// </summary>
    [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe bool executeMarchingCubes(
        short* huDataIn,
        int columns,
        int rows,
        int slices,
        float level,
        int* verticesOutArrayLength,
        float** verticesOut,
        int* trianglesOutArrayLength,
        int** trianglesOut,
        float EPS = 0.0001f);
    /// <summary>
    /// Output dimensions and a 16-float matrix come back through out pointers; ResampleImage reads
    /// that matrix in column order.
    /// </summary>
    [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe bool resampleImage(
        short* huDataIn,
        int columns,
        int rows,
        int slices,
        float* dicomToPatientArray,
        int* columnsOut,
        int* rowsOut,
        int* slicesOut,
        short** huDataOut,
        float** dicomToPatientArrayOut);
    /// <summary>
    /// The filtered volume comes back as a float buffer owned by the native library, released by
    /// the caller with freeArrayMemory after copying.
    /// </summary>
    [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe bool gaussianFilter(
        short* huDataIn,
        int columns,
        int rows,
        int slices,
        float voxelSizeX,
        float voxelSizeY,
        float voxelSizeZ,
        float kernelSizeIn,
        float sigmaIn,
        float** huDataOut);
    /// <summary>
    /// Seeds are passed as parallel arrays: seedLabels holds one label per seed and seedIndices
    /// three index values per seed, each with its own element count.
    /// </summary>
    [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe bool segmentImageBlock(
        short* imagePtr,
        short* labelsPtr,
        long* imageSizesPtr,
        float* dicomToPatientPtr,
        long* blockStartPtr,
        long* blockSizesPtr,
        short* seedLabelsPtr,
        long seedLabelsLength,
        long* seedIndicesPtr,
        long seedIndicesLength,
        float exponent,
        float gamma,
        short** labelsOut,
        long** blockStartOut,
        long** blockSizesOut);
    [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe bool setImageBlock(
        short* imagePtr,
        long* imageSizesPtr,
        short* blockValuesPtr,
        long* blockStartPtr,
        long* blockSizesPtr);
    [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe bool getImageBlock(
        short* imagePtr,
        long* imageSizesPtr,
        long* blockStartPtr,
        long* blockSizesPtr,
        short** blockOut,
        long** blockStartOut,
        long** blockSizesOut);
    /// <summary>
    /// Releases a buffer that the native library handed out through an out pointer; each wrapper
    /// calls it once per returned buffer, after copying.
    /// </summary>
    [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe bool freeArrayMemory(void* memory);
    [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe bool removeNoise(
        short* huData,
        long count,
        short threshold,
        bool backgroundIsLower,
        int columns,
        int rows,
        int slices,
        double volumeThreshold,
        double voxelVolume);

    /// <summary>
    /// Runs the native Gaussian filter over data, using the image only for its dimensions and voxel
    /// spacing, and returns a new float array. The native output is read as exactly data.Length
    /// floats, so data must match the image's voxel count.
    /// </summary>
    public static unsafe float[] SmoothImageData(MedicalImage<short> image, short[] data, float kernelSize, float sigma)
    {
        int columns = image.voxelDimensions.y;
        int rows = image.voxelDimensions.x;
        int slices = image.voxelDimensions.z;
        float voxelSizeX = image.voxelSize.x;
        float voxelSizeY = image.voxelSize.y;
        float voxelSizeZ = image.voxelSize.z;

        int dataLength = data.Length;

        float[] blurData = new float[dataLength];
        float[] outData = new float[dataLength];

        float* filteredDataPtr = null;

        // An empty data array throws IndexOutOfRangeException at &data[0] before any native call
        // is made.
        fixed (short* dataPtr = &data[0])
        {
            gaussianFilter(dataPtr, columns, rows, slices, voxelSizeX, voxelSizeY, voxelSizeZ, kernelSize, sigma, &filteredDataPtr);
        }

        // A failure while copying is logged and the partly filled array is still returned; the
        // native buffer is freed afterwards in either case.
        try
        {
            for (int i = 0; i < dataLength; i++)
            {
                outData[i] = filteredDataPtr[i];
            }
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
        }       

        freeArrayMemory(filteredDataPtr);

        return outData;
    }
    /// <summary>
    /// Extracts a surface at threshold from the image's own data with the default EPS, then moves
    /// every vertex into patient space with image.dicomToPatient.
    /// </summary>
    public static unsafe MeshData MarchingCubes(MedicalImage<short> image, short threshold)
    {
        int columns = image.voxelDimensions.y;
        int rows = image.voxelDimensions.x;
        int slices = image.voxelDimensions.z;

        int verticesOutLength;
        float* verticesOutPtr;
        int trianglesOutLength = 0;
        int* trianglesOutPtr = null;

        fixed (short* dataPtr = &image.data[0])
        {
            executeMarchingCubes(dataPtr, columns, rows, slices, threshold, &verticesOutLength, &verticesOutPtr, &trianglesOutLength, &trianglesOutPtr);
        }


        // verticesOutLength counts floats, so for example 9 floats give 3 vertices, read as
        // triples below.
        Vector3[] vecOut = new Vector3[verticesOutLength / 3];
        int[] triangles = new int[trianglesOutLength];

        Matrix4x4 p = image.dicomToPatient;

        for (int i = 0, j = 0; i < verticesOutLength; j++, i += 3)
        {
            // The first two components are exchanged before transforming, so native (a, b, c)
            // becomes (b, a, c), the same x/y exchange applied to the dimensions above.
            vecOut[j] = new Vector3(verticesOutPtr[i + 1], verticesOutPtr[i + 0], verticesOutPtr[i + 2]);
            vecOut[j] = p.MultiplyPoint3x4(vecOut[j]);
        }
        for (int i = 0; i < trianglesOutLength; i++)
        {
            triangles[i] = trianglesOutPtr[i];
        }

        // Freed only after their contents were copied into vecOut and triangles.
        freeArrayMemory(verticesOutPtr);
        freeArrayMemory(trianglesOutPtr);

        // The copied indices are passed through MeshUtility.FlipElementOrderInPlace in place
        // before being returned.
        MeshUtility.FlipElementOrderInPlace(triangles);

        // UInt32 indices let the mesh address more than 65535 vertices, the UInt16 limit.
        return new MeshData()
        {
            indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            vertices = vecOut,
            triangles = triangles
        };
    }

    /// <summary>
    /// Same pipeline as MarchingCubes, but on a caller-supplied data array with a float threshold
    /// and an explicit EPS; the image supplies only dimensions and the patient transform, so data
    /// must be laid out with the image's dimensions.
    /// </summary>
    public static unsafe MeshData MarchingCubesShort(short[] data, MedicalImage<short> image, float threshold, float EPS)
    {
        int columns = image.voxelDimensions.y;
        int rows = image.voxelDimensions.x;
        int slices = image.voxelDimensions.z;

        int verticesOutLength;
        float* verticesOutPtr;
        int trianglesOutLength = 0;
        int* trianglesOutPtr = null;

        fixed (short* dataPtr = &data[0])
        {
            executeMarchingCubes(dataPtr, columns, rows, slices, threshold, &verticesOutLength, &verticesOutPtr, &trianglesOutLength, &trianglesOutPtr, EPS);
        }


        Vector3[] vecOut = new Vector3[verticesOutLength / 3];
        int[] triangles = new int[trianglesOutLength];

        Matrix4x4 p = image.dicomToPatient;

        for (int i = 0, j = 0; i < verticesOutLength; j++, i += 3)
        {
            vecOut[j] = new Vector3(verticesOutPtr[i + 1], verticesOutPtr[i + 0], verticesOutPtr[i + 2]);
            vecOut[j] = p.MultiplyPoint3x4(vecOut[j]);
        }
        for (int i = 0; i < trianglesOutLength; i++)
        {
            triangles[i] = trianglesOutPtr[i];
        }

        freeArrayMemory(verticesOutPtr);
        freeArrayMemory(trianglesOutPtr);

        MeshUtility.FlipElementOrderInPlace(triangles);

        return new MeshData()
        {
            indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            vertices = vecOut,
            triangles = triangles
        };
    }

    /// <summary>
    /// Replaces the image's voxel data, dimensions, transform and voxel size with the native
    /// resampler's output; anyone still holding the old data array keeps the old values.
    /// </summary>
    public static unsafe void ResampleImage(MedicalImage<short> image)
    {
        int columnsIn = image.voxelDimensions.y;
        int rowsIn = image.voxelDimensions.x;
        int slicesIn = image.voxelDimensions.z;

        short* huDataPtr;
        float* dicomToPatientArrayPtr;
        int columnsOut, rowsOut, slicesOut;

        // ToFloatArray yields a temporary array that stays pinned only for the native call.
        fixed (short* dataPtr = &image.data[0])
        fixed (float* dicomToPatientPtr = &ConversionUtility.ToFloatArray(image.dicomToPatient)[0])
        {
            resampleImage(dataPtr, columnsIn, rowsIn, slicesIn, dicomToPatientPtr, &columnsOut, &rowsOut, &slicesOut,
                &huDataPtr, &dicomToPatientArrayPtr);
        }

        // The output size is rebuilt from the three returned counts, e.g. 256 x 256 x 100 gives
        // 6553600 shorts to copy.
        int huDataLength = columnsOut * rowsOut * slicesOut;
        short[] huDataOut = new short[huDataLength];

        for (int i = 0; i < huDataLength; i++)
        {
            huDataOut[i] = huDataPtr[i];
        }

        // The 16 returned floats fill the matrix column by column: indices 0 to 3 go to column 0
        // (m00, m10, m20, m30), and 12 to 15 to column 3, which holds the translation.
        Matrix4x4 matrix = new Matrix4x4();
        matrix.m00 = dicomToPatientArrayPtr[0];
        matrix.m10 = dicomToPatientArrayPtr[1];
        matrix.m20 = dicomToPatientArrayPtr[2];
        matrix.m30 = dicomToPatientArrayPtr[3];
        matrix.m01 = dicomToPatientArrayPtr[4];
        matrix.m11 = dicomToPatientArrayPtr[5];
        matrix.m21 = dicomToPatientArrayPtr[6];
        matrix.m31 = dicomToPatientArrayPtr[7];
        matrix.m02 = dicomToPatientArrayPtr[8];
        matrix.m12 = dicomToPatientArrayPtr[9];
        matrix.m22 = dicomToPatientArrayPtr[10];
        matrix.m32 = dicomToPatientArrayPtr[11];
        matrix.m03 = dicomToPatientArrayPtr[12];
        matrix.m13 = dicomToPatientArrayPtr[13];
        matrix.m23 = dicomToPatientArrayPtr[14];
        matrix.m33 = dicomToPatientArrayPtr[15];

        // Freed after the copies above, since both the data loop and the matrix reads use these
        // buffers.
        freeArrayMemory(huDataPtr);
        freeArrayMemory(dicomToPatientArrayPtr);

        // Multiplying by the identity leaves the matrix unchanged, so dicomToTatient equals
        // matrix.
        Matrix4x4 dicomToTatient = matrix * Matrix4x4.identity;

        image.data = huDataOut;
        image.dicomToPatient = matrix;
        // Stored as (rows, columns, slices), so x again means rows and y columns, as read at the
        // top of the method.
        image.voxelDimensions = new Vector3Int(rowsOut, columnsOut, slicesOut);

        // Each voxel size is the length of one of the first three matrix columns; for example a
        // column (0.5, 0, 0) gives a spacing of 0.5.
        image.voxelSize = new Vector3(new Vector3(dicomToTatient.m00, dicomToTatient.m10, dicomToTatient.m20).magnitude,
                    new Vector3(dicomToTatient.m01, dicomToTatient.m11, dicomToTatient.m21).magnitude,
                    new Vector3(dicomToTatient.m02, dicomToTatient.m12, dicomToTatient.m22).magnitude);
    }

    /// <summary>
    /// Runs the native seeded segmentation on one cubic block starting at blockStart with side
    /// blocksize, seeded at centerPoint with seedLabel, and returns the block labels, start and
    /// size as the native side reports them. exponent and gamma are forwarded unchanged. Every
    /// array pinned here must be non-empty, because each is pinned through its first element.
    /// </summary>
    public static unsafe SegmentedImageBlock SegmentImageBlock(MedicalImage<short> image, short[] labelmap, long[] imageDimentions, short seedLabel, IntVector3 centerPoint, long[] blockStart, long blocksize = 10, float exponent = 2.0f, float gamma = 500.0f)
    {
        int imageDataLength = image.data.Length;

        short[] outLabel;
        long[] blockSize, outBlockStart;

        short[] seedLabels = { seedLabel };
        // One seed: one label and its three index components, so the native call sees
        // seedLabelsLength 1 and seedIndicesLength 3.
        long[] seedIndices = { centerPoint.x, centerPoint.y, centerPoint.z };

        // The requested block is a cube, e.g. blocksize 10 asks for 10 x 10 x 10 voxels.
        long[] _blockSize = { blocksize, blocksize, blocksize };

        long seedLabelsLength = seedLabels.Length;
        long seedIndicesLength = seedIndices.Length;

        short* blockLabelsOutPtr = null;
        long* blockStartOutPtr = null, blockSizeOutPtr = null;

        fixed (short* imagePtr = &image.data[0])
        fixed (short* labelsPtr = &labelmap[0])
        fixed (long* imageSizesPtr = &imageDimentions[0])
        fixed (float* dicomToPatientPtr = &Oblevan.ConversionUtility.ToFloatArray(image.dicomToPatient)[0])
        fixed (long* blockStartPtr = &blockStart[0])
        fixed (long* blockSizesPtr = &_blockSize[0])
        fixed (short* seedLabels_ptr = &seedLabels[0])
        fixed (long* seedIndices_ptr = &seedIndices[0])
        {
            segmentImageBlock(imagePtr, labelsPtr,
                imageSizesPtr, dicomToPatientPtr, blockStartPtr,
                blockSizesPtr, seedLabels_ptr, seedLabelsLength, seedIndices_ptr,
                seedIndicesLength, exponent, gamma, &blockLabelsOutPtr, &blockStartOutPtr, &blockSizeOutPtr);
        }

        // Start and size are read as three values each; the returned size, not the requested one,
        // decides how many labels are copied.
        outBlockStart = new long[3];

        for (int i = 0; i < outBlockStart.Length; i++)
        {
            outBlockStart[i] = blockStartOutPtr[i];
        }
        blockSize = new long[3];
        for (int i = 0; i < outBlockStart.Length; i++)
        {
            blockSize[i] = blockSizeOutPtr[i];
        }

        // For example a returned size of 10, 10, 8 gives 800 labels.
        long blockLength = blockSize[0] * blockSize[1] * blockSize[2];

        outLabel = new short[blockLength];
        for (int i = 0; i < blockLength; i++)
        {
            outLabel[i] = blockLabelsOutPtr[i];
        }

        // All three buffers are freed only after their copies above.
        freeArrayMemory(blockLabelsOutPtr);
        freeArrayMemory(blockStartOutPtr);
        freeArrayMemory(blockSizeOutPtr);

        return new SegmentedImageBlock(outLabel, outBlockStart, blockSize);
    }
    /// <summary>
    /// Calls the native noise removal on the whole image with backgroundIsLower fixed to true;
    /// volumeThreshold is widened to double, and voxelVolume comes from image.voxelSize.Volume().
    /// Nothing is returned, so any effect reaches the caller only through image.data, which the
    /// native call receives as a pinned pointer.
    /// </summary>
    public static unsafe void RemoveNoise(MedicalImage<short> image, short threshold, float volumeThreshold)
    {
        long count = image.data.Length;
        bool backgroundIsLower = true;
        int columns = image.voxelDimensions.y;
        int rows = image.voxelDimensions.x;
        int slices = image.voxelDimensions.z;
        double voxelVolume = image.voxelSize.Volume();

        fixed (short* huData_ptr = &image.data[0])
        {
            removeNoise(huData_ptr, count, threshold, backgroundIsLower, columns, rows, slices, volumeThreshold, voxelVolume);
        }
    }
}
