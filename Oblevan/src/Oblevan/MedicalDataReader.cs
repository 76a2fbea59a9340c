/*
 * Loads a DICOM series from a single .dcm file, a DICOMDIR index or a folder into a
 * MedicalImage<short> holding rescaled voxel values, voxel size, a voxel-to-patient matrix and
 * header fields. The path entry points build a patient → study → series tree, pick one series by
 * index, sort its slices along the plane normal and drop slices whose spacing or size differs from
 * the majority. Pixels are then decoded on a new thread, which hands the result to a callback. A
 * SOP Class UID match sends files to the multi-frame loader. The per-slice loader first calls
 * DicomPatientOrientation, which sets two thread-static fields that the loader then reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dicom;
using Dicom.Imaging;
using Dicom.Imaging.Render;
using Dicom.Media;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// Manager class to handle reading medical image data from standard DICOM directory structures and .dcm files.
    /// </summary>
	public static class MedicalDataReader
	{
        /// <summary>
        /// Compared with the first file's SOP Class UID. An exact string match sends the files to
        /// LoadEnhancedDicomImages, and any other value sends them to LoadDicomImages.
        /// </summary>
        private const string SOP_TYPE_ENHANCED = "1.2.840.10008.5.1.4.1.1.2.1";

        /// <summary>
        /// This is written by DicomPatientOrientation and read by LoadDicomImages in the same
        /// thread right after. Each load thread has its own copy, so concurrent loads don't mix.
        /// </summary>
        [ThreadStatic] private static Matrix4x4 straightenedDicomToPatient;
        /// <summary>
        /// Set by DicomPatientOrientation when the step from the first to the last slice leans away
        /// from the plane normal. The per-slice loaders pass it on to MedicalImage, while the
        /// enhanced loaders always pass false.
        /// </summary>
        [ThreadStatic] private static bool distortedSeries = false;

        /// <summary>
        /// Resolves the path to one series and starts the load. A file named DICOMDIR that passes
        /// IsDicomDirValid is parsed as an index, and any other existing file is opened as a lone
        /// slice. A directory uses a DICOMDIR in its parent folder when one exists and is valid,
        /// and otherwise scans the folder recursively. Parsing, sorting and slice filtering run on
        /// the caller's thread; only pixel decoding moves to the new thread. The three indices pick
        /// patient, study and series in list order and must be in range.
        /// </summary>
        public static void LoadDicomImagesFromPathInThread(string path, MedicalImageCallback callback, int patientIndex, int studyIndex, int seriesIndex)
        {
            // Assigned on every branch that calls LoadSeriesFromDicomStructure, before the call,
            // because that local function reads it through its closure.
            DicomStructure dicomStructure;

            // Check if given path is a .dcm file or DICOMDIR
            if (File.Exists(path))
            {
                // The name must equal DICOMDIR exactly. A DICOMDIR that fails validation falls
                // through and is opened as an ordinary single file.
                if (Path.GetFileName(path) == "DICOMDIR" && IsDicomDirValid(path))
                {
                    // The method returns right after the series is loaded, so the lone-file path
                    // below is not reached for an index file.
                    dicomStructure = ParseDicomDirInfo(path);
                    LoadSeriesFromDicomStructure();
                    return;
                }

                // A lone file skips SortSlices and RemoveNonuniformSlices. It reaches the
                // per-slice loader as a one-element array, for which DicomDimensions returns (1,
                // 1, 1).
                DicomFile[] singleFile = new DicomFile[] { DicomFile.Open(path) };
                // Get with index 0 reads the first value of the SOP Class UID, and that value
                // alone decides between the enhanced and the per-slice loader.
                LoadDicomImagesInThread(singleFile, singleFile[0].Dataset.Get<string>(DicomTag.SOPClassUID, 0).Equals(SOP_TYPE_ENHANCED), callback);
            }
            else if (Directory.Exists(path))
            {
                // If the DICOMDIR is in a parent directory of the selected directory, use that to parse the information about the series
                string dicomDirPath = Directory.GetParent(path) + "\\DICOMDIR";
                // The DICOMDIR is looked up in the parent of the selected folder, not in the
                // folder itself. If it is missing or references absent files, every file under the
                // selected folder is opened instead.
                dicomStructure = File.Exists(dicomDirPath) && IsDicomDirValid(dicomDirPath) ? ParseDicomDirInfo(dicomDirPath) : ParseDicomFilesInFolder(path);

                LoadSeriesFromDicomStructure();
            }
            else
            {
                // An unknown path only raises a notification. The callback is never called, so a
                // caller waiting for it receives nothing.
                NotificationUtility.IssueInformation("InvalidDICOMPath", path);
                return;
            }

            // Local function that shares dicomStructure, the callback and the three indices with
            // the enclosing method. It runs synchronously on the caller's thread before any worker
            // thread starts.
            void LoadSeriesFromDicomStructure()
            {
                Series seriesFromDicomDir = dicomStructure.patientList[patientIndex].studyList[studyIndex].seriesList[seriesIndex];

                // A null series entry ends the load silently, again without calling the callback.
                if (seriesFromDicomDir != null)
                {
                    // With removeFirst set to true, SortSlices drops the file with the lowest
                    // InstanceNumber the first time this series is sorted. ToArray copies the
                    // resulting list, so later changes to series.files do not alter the array
                    // handed to the thread.
                    DicomFile[] filesFromDicomDir = MedicalDataReader.SortSlices(seriesFromDicomDir, true).ToArray();

                    // Also reached when RemoveNonuniformSlices or the first-file removal leaves
                    // nothing. The callback is not called in that case.
                    if (filesFromDicomDir.Length == 0)
                    {
                        Debug.Log("Selected folder did not contain *.dcm files");
                        return;
                    }

                    DicomFile firstFile = filesFromDicomDir[0];
                    // Only the first sorted file's SOP Class UID is checked, so the whole series
                    // goes to a single loader.
                    LoadDicomImagesInThread(filesFromDicomDir, firstFile.Dataset.Get<string>(DicomTag.SOPClassUID, 0).Equals(SOP_TYPE_ENHANCED), callback);
                }
            }
        }

        /// <summary>
        /// Fire-and-forget: the thread is neither joined nor tracked, and the callback runs on that
        /// worker thread. Code that touches Unity objects must therefore hand the result back to
        /// the main thread. An exception escaping LoadDicomImages leaves the thread before the
        /// callback is reached. LoadEnhancedDicomImages catches its own exceptions and passes null
        /// instead.
        /// </summary>
        public static void LoadDicomImagesInThread(DicomFile[] files, bool isEnhanced, MedicalImageCallback callback)
        {            
            new Thread(
                new ThreadStart(delegate
                {
                    // The [ThreadStatic] fields written during this call belong to the new thread,
                    // so loads running in parallel keep separate orientation state.
                    MedicalImage<short> medicalImage = isEnhanced ? LoadEnhancedDicomImages(files) : LoadDicomImages(files);

                    // Receives the finished image, or null from the enhanced loader, on the worker
                    // thread.
                    callback(medicalImage);
                })).Start();
        }

        /// <summary>
        /// Runs MedicalImageDecoder.Run on a new thread with the given paths, identifiers and
        /// flags, then attaches the dataset of files[0] to the result's metadata. The other entries
        /// in files are not read, but files must hold at least one entry.
        /// </summary>
        public static void DecompressDicomImagesInThread(DicomFile[] files, string imagePath, string outputPath, string patientID, string studyInstanceUID, string seriesInstanceUID, ImageType[] supportedImageTypes, bool removeFirstFile, MedicalImageCallback callback)
        {
            new Thread(
                new ThreadStart(delegate
                {
                    MedicalImage<short> medicalImage = MedicalImageDecoder.Run(imagePath, outputPath, patientID, studyInstanceUID, seriesInstanceUID, supportedImageTypes, removeFirstFile);
                    // Set after Run returns, so this header replaces whatever dataset Run stored
                    // in the metadata.
                    medicalImage.metadata.dicomDataset = files[0].Dataset;

                    callback(medicalImage);
                })).Start();
        }

        /// <summary>
        /// Per-slice loader. It copies frame 0 of each file's 16-bit grayscale data into one flat
        /// buffer, slice after slice, then applies the rescale slope and intercept read from the
        /// first file visited. Files must already be sorted along the plane normal. The sign of
        /// DicomPatientOrientation's determinant decides whether they are read front to back or
        /// back to front, so the buffer's slice order follows that sign.
        /// </summary>
        private static MedicalImage<short> LoadDicomImages(IReadOnlyList<DicomFile> files)
        {
            short[] rawImageData = null;

            // Must run before straightenedDicomToPatient and distortedSeries are read below,
            // because it resets and sets both fields for this thread.
            float dicomOrientation = DicomPatientOrientation(files);

            Vector3 fileSpecificImageSize = DicomDimensions(files);
            // Swaps x and y. DicomDimensions returns (PixelSpacing[0], PixelSpacing[1], slice
            // gap), while the fallback scale matrix takes the first two the other way round.
            // MedicalImage still receives the unswapped vector.
            Vector3 acutalImageSize = new Vector3(fileSpecificImageSize.y, fileSpecificImageSize.x, fileSpecificImageSize.z);

            // DicomPatientOrientation leaves the field at zero unless the series is distorted, so
            // an ordinary series gets a plain diagonal scale. For example, spacing (0.5, 0.7) with
            // a slice gap of 2 gives Scale(0.7, 0.5, 2).
            Matrix4x4 straightenedDicomToPatient = MedicalDataReader.straightenedDicomToPatient == Matrix4x4.zero ? Matrix4x4.Scale(acutalImageSize) : MedicalDataReader.straightenedDicomToPatient;

            int rows = 0;
            int columns = 0;
            double rescaleIntercept = 0;
            double rescaleSlope = 1;
            int dataIndex = 0;
            int fileCount = files.Count;
            // A positive determinant walks from the last file down to index 0; otherwise the walk
            // goes from 0 up. With 4 files and a positive determinant the order is 3, 2, 1, 0.
            int sliceIncrementBegin = dicomOrientation > 0 ? fileCount - 1 : 0;
            // The loop bound depends on direction: counting down stops below 0, and counting up
            // stops at fileCount.
            Func<int, bool> sliceValidationFunction = dicomOrientation > 0 ? slice => slice >= 0 : slice => slice < fileCount;
            int sliceIncrement = dicomOrientation > 0 ? -1 : 1;

            // Starts at 0 and can only move down. After the loop it is still 0 when no stored
            // value was negative, which the OrthoAnkle check below relies on.
            short minimumPixelData = 0;
            bool firstFile = true;

            for (int slice = sliceIncrementBegin; sliceValidationFunction(slice); slice += sliceIncrement)
            {
                DicomFile file = files[slice];
                // Only frame 0 of each file is read, so a multi-frame file contributes a single
                // slice on this path.
                DicomPixelData pixelData = DicomPixelData.Create(file.Dataset);
                IPixelData pixelDataTool = PixelDataFactory.Create(pixelData, 0);

                // Overwritten for every slice. The buffer is sized from the first slice visited,
                // and later slices with other sizes are caught by the length checks further down.
                rows = pixelData.Height;
                columns = pixelData.Width;

                // Rescale values and buffer size come only from the first file visited, which is
                // the last file when the loop runs backwards. Every slice is rescaled with these
                // values.
                if (firstFile)
                {
                    firstFile = false;

                    try
                    {
                        // Lookup order is item 0 of the per-frame functional groups, then the
                        // shared functional groups, then the top-level tag, and finally 0. Any
                        // failure along a chain, such as a missing sequence, falls through to the
                        // next step.
                        rescaleIntercept = file.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleIntercept);
                    }
                    catch
                    {
                        try
                        {
                            rescaleIntercept = file.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleIntercept);
                        }
                        catch
                        {
                            rescaleIntercept = file.Dataset.Contains(DicomTag.RescaleIntercept) ? file.Dataset.Get<double>(DicomTag.RescaleIntercept) : 0;
                        }
                    }

                    try
                    {
                        // Uses the same fallback chain as the intercept but ends at a slope of 1,
                        // so missing tags leave the stored values unchanged.
                        rescaleSlope = file.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleSlope);
                    }
                    catch
                    {
                        try
                        {
                            rescaleSlope = file.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleSlope);
                        }
                        catch
                        {
                            rescaleSlope = file.Dataset.Contains(DicomTag.RescaleSlope) ? file.Dataset.Get<double>(DicomTag.RescaleSlope) : 1;
                        }
                    }

                    // checked makes the product throw OverflowException instead of wrapping. For
                    // example, 4096 × 4096 × 200 exceeds int.MaxValue. Nothing in this method
                    // catches the exception, so it ends the load thread.
                    rawImageData = new short[checked(rows * columns * fileCount)];
                }

                if (pixelDataTool is GrayscalePixelDataS16)
                {
                    GrayscalePixelDataS16 grayscalePixelDataS16 = (GrayscalePixelDataS16)pixelDataTool;
                    short[] data = grayscalePixelDataS16.Data;
                    int pixelDataIndex = 0;

                    // A length mismatch only raises a notification. A frame longer than rows ×
                    // columns still loads, and only its first rows × columns values are copied.
                    if (data.Length != columns * rows)
                    {
                        NotificationUtility.IssueInformation("SliceDimensions");
                    }

                    long slicePixelCount = (long)rows * columns;
                    // Stops the whole load when the frame is too short or the buffer cannot take
                    // another full slice. Slices not yet copied stay zero and still go through the
                    // rescale below. The long product keeps the comparison itself from
                    // overflowing.
                    if (data.Length < slicePixelCount || rawImageData.Length - dataIndex < slicePixelCount)
                    {
                        NotificationUtility.IssueError("UnsuitableDICOM");
                        break;
                    }

                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < columns; c++)
                        {
                            // Tracks the smallest stored value before rescaling, for the
                            // OrthoAnkle check below.
                            if (data[pixelDataIndex] < minimumPixelData)
                                minimumPixelData = data[pixelDataIndex];

                            rawImageData[dataIndex++] = data[pixelDataIndex++];
                        }
                    }
                }
                else if (pixelDataTool is GrayscalePixelDataU16)
                {
                    // Unsigned frames are copied through an unchecked cast, so stored values above
                    // 32767 become negative shorts. A ushort is never below the initial 0, so
                    // minimumPixelData stays 0 for these series.
                    GrayscalePixelDataU16 grayscalePixelDataU16 = (GrayscalePixelDataU16)pixelDataTool;
                    ushort[] data = grayscalePixelDataU16.Data;
                    int pixelDataIndex = 0;

                    if (data.Length != columns * rows)
                    {
                        NotificationUtility.IssueInformation("SliceDimensions");
                    }

                    long slicePixelCount = (long)rows * columns;
                    if (data.Length < slicePixelCount || rawImageData.Length - dataIndex < slicePixelCount)
                    {
                        NotificationUtility.IssueError("UnsuitableDICOM");
                        break;
                    }

                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < columns; c++)
                        {
                            if (data[pixelDataIndex] < minimumPixelData)
                                minimumPixelData = (short)data[pixelDataIndex];

                            rawImageData[dataIndex++] = (short)data[pixelDataIndex++];
                        }
                    }
                }
                else
                {
                    // Any other pixel data type, such as 8-bit or color data, ends the loop.
                    // Slices already copied stay in the buffer.
                    NotificationUtility.IssueError("UnsuitableDICOM");
                    break;
                }
            }

            // For the OrthoAnkle product only, a series with no negative stored value and an
            // intercept of exactly 0 is shifted down by 1000 instead of rescaled, and the slope is
            // ignored on that path. All other series use slope × value + intercept.
            if (ProductManager.productName == ProductName.OrthoAnkle)
            {
                if (minimumPixelData >= 0 && rescaleIntercept == 0)
                {
                    Debug.Log("Lowest HU value in DICOM image is " + minimumPixelData + " and RescaleIntercept is " + rescaleIntercept + ", scaling the values down by 1000");

                    for (int x = 0; x < rawImageData.Length; x++)
                    {
                        // Every value is at least 0 on this path, so results start at -1000 and
                        // stay within short. A stored 1000 becomes 0.
                        rawImageData[x] -= 1000;
                    }
                }
                else
                {
                    for (int x = 0; x < rawImageData.Length; x++)
                    {
                        // Computed in double and truncated toward zero by the cast. For example,
                        // slope 1, intercept -1024 and a stored value of 24 give -1000. Results
                        // outside the short range are not clamped.
                        rawImageData[x] = (short)(rescaleSlope * rawImageData[x] + rescaleIntercept);
                    }
                }
            }
            else
            {
                // The same formula as the OrthoAnkle else-branch, applied for every other product
                // without the minimum check.
                for (int x = 0; x < rawImageData.Length; x++)
                {
                    rawImageData[x] = (short)(rescaleSlope * rawImageData[x] + rescaleIntercept);
                }
            }

            // Header fields come from files[0] in the caller's order, whichever direction the loop
            // ran. Missing tags read as "N/A".
            string accessionNumber = files[0].Dataset.Get<string>(DicomTag.AccessionNumber, "N/A");
            string patientName = files[0].Dataset.Get<string>(DicomTag.PatientName, "N/A");
            string patientID = files[0].Dataset.Get<string>(DicomTag.PatientID, "N/A");
            string bodyPart = files[0].Dataset.Get<string>(DicomTag.BodyPartExamined, "N/A");
            string laterality = files[0].Dataset.Get<string>(DicomTag.Laterality, "N/A");
            string imageID = files[0].Dataset.Get<string>(DicomTag.ImageID, "N/A");

            // Dimensions are (rows, columns, file count) even when the loop stopped early, so they
            // describe the buffer size rather than the number of slices filled. rows and columns
            // hold the values of the last slice visited.
            Vector3Int imageDimensions = new Vector3Int(rows, columns, fileCount);

            // distortedSeries holds the value DicomPatientOrientation set on this thread at the
            // start of this call.
            return new MedicalImage<short>(rawImageData, imageDimensions, fileSpecificImageSize, straightenedDicomToPatient, accessionNumber, patientName, patientID, bodyPart, laterality, imageID, distortedSeries, files[0].Dataset);
        }

        /// <summary>
        /// Builds a MedicalImage around huValues, which is passed through unchanged. It repeats the
        /// geometry and header steps of the per-slice loader but reads no pixel values.
        /// </summary>
        private static MedicalImage<short> LoadDicomImages(IReadOnlyList<DicomFile> files, short[] huValues)
        {
            //Straighten dicom image and determine dcm orientation
            float dicomOrientation = DicomPatientOrientation(files);

            //Our straightened dicomImage has the dimensions as the first dicom image, overriding other images with different dimensions.
            Vector3 fileSpecificImageSize = DicomDimensions(files);
            Vector3 acutalImageSize = new Vector3(fileSpecificImageSize.y, fileSpecificImageSize.x, fileSpecificImageSize.z);

            Matrix4x4 straightenedDicomToPatient = MedicalDataReader.straightenedDicomToPatient == Matrix4x4.zero ? Matrix4x4.Scale(acutalImageSize) : MedicalDataReader.straightenedDicomToPatient;

            int noOfFiles = files.Count;

            // Uses the same direction rule as the per-slice loader. Here it only chooses which
            // file supplies rows and columns.
            int sliceIncrementBegin = dicomOrientation > 0 ? noOfFiles - 1 : 0;

            DicomPixelData pixelData = null;
            pixelData = DicomPixelData.Create(files[sliceIncrementBegin].Dataset);

            int rows = 0;
            int columns = 0;

            rows = pixelData.Height;
            columns = pixelData.Width;

            string accessionNumber = files[0].Dataset.Get<string>(DicomTag.AccessionNumber, "N/A");
            string patientName = files[0].Dataset.Get<string>(DicomTag.PatientName, "N/A");
            string patientID = files[0].Dataset.Get<string>(DicomTag.PatientID, "N/A");
            string bodyPart = files[0].Dataset.Get<string>(DicomTag.BodyPartExamined, "N/A");
            string laterality = files[0].Dataset.Get<string>(DicomTag.Laterality, "N/A");
            string imageID = files[0].Dataset.Get<string>(DicomTag.ImageID, "N/A");

            // Dimensions use the chosen file's size and the full file count, without the slice
            // filtering done by the pixel-reading loader.
            Vector3Int imageDimensions = new Vector3Int(rows, columns, noOfFiles);

            return new MedicalImage<short>(huValues, imageDimensions, fileSpecificImageSize, straightenedDicomToPatient, accessionNumber, patientName, patientID, bodyPart, laterality, imageID, distortedSeries, files[0].Dataset);
        }

        /// <summary>
        /// Multi-frame loader. It copies every frame of every file into one buffer sized by the sum
        /// of NumberOfFrames, taking frames in reverse order within each file and files in the
        /// order set by EnhancedDicomPatientOrientation's determinant sign. Voxel size is the slice
        /// thickness on all three axes, and the matrix is always a plain scale. Any exception is
        /// logged and null is returned, which reaches the callback as a null image.
        /// </summary>
        private static MedicalImage<short> LoadEnhancedDicomImages(IReadOnlyList<DicomFile> files)
        {
            try
            {
                float sliceThickness;
                try
                {
                    // Tries the shared functional groups first, then the top-level SliceThickness
                    // tag. If both fail, the outer catch returns null.
                    sliceThickness = files[0].Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelMeasuresSequence).Items[0].Get<float>(DicomTag.SliceThickness);
                }
                catch
                {
                    sliceThickness = files[0].Dataset.Get<float>(DicomTag.SliceThickness);
                }

                // Unlike DicomPatientOrientation, this call leaves the thread-static fields alone,
                // which is why the result always gets a diagonal matrix and a non-distorted flag.
                float dicomOrientation = EnhancedDicomPatientOrientation(files);

                // A thickness of 0.6 gives a voxel size and scale of (0.6, 0.6, 0.6). Pixel
                // spacing plays no part in voxel size on this path.
                Vector3 fileSpecificImageSize = new Vector3(sliceThickness, sliceThickness, sliceThickness);
                Vector3 acutalImageSize = new Vector3(fileSpecificImageSize.y, fileSpecificImageSize.x, fileSpecificImageSize.z);
                Matrix4x4 straightenedDicomToPatient = Matrix4x4.Scale(acutalImageSize);

                short[] rawImageData = null;
                
                int rows = 0;
                int columns = 0;
                double rescaleIntercept = 0;
                double rescaleSlope = 1;
                int dataIndex = 0;
                int fileCount = files.Count;

                int noOfFrames = 0;
                int noOfTotalPixels = 0;

                int sliceIncrementBegin = dicomOrientation > 0 ? fileCount - 1 : 0;
                // Two of the branches set the same upward bound; only the downward case differs.
                Func<int, bool> sliceValidationFunction;
                if (dicomOrientation > 0)
                    sliceValidationFunction = slice => slice >= 0;
                else if (fileCount == 1)
                    sliceValidationFunction = slice => slice < fileCount;
                else
                    sliceValidationFunction = slice => slice < fileCount;

                int sliceIncrement = dicomOrientation > 0 ? -1 : 1;

                short minimumPixelData = 0;
                bool firstFile = true;

                //For each file in enhanced dicom
                for (int slice = sliceIncrementBegin; sliceValidationFunction(slice); slice += sliceIncrement)
                {
                    DicomFile file = files[slice];

                    //We get the dicom files. These Dicom images contain a huge list of frames that are connected with eachother.
                    DicomPixelData pixelData = DicomPixelData.Create(file.Dataset);

                    // Read per file, so each file's own frame count drives its frame loop.
                    noOfFrames = files[slice].Dataset.Get<int>(DicomTag.NumberOfFrames);

                    if (firstFile)
                    {
                        firstFile = false;

                        try
                        {
                            rescaleIntercept = file.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleIntercept);
                        }
                        catch
                        {
                            try
                            {
                                rescaleIntercept = file.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleIntercept);
                            }
                            catch
                            {
                                Debug.LogWarning("Rescale Intercept missing from Shared Functional Groups Sequence and Per Frame Functional Groups Sequence, using general Rescale Intercept value");
                                rescaleIntercept = file.Dataset.Contains(DicomTag.RescaleIntercept) ? file.Dataset.Get<double>(DicomTag.RescaleIntercept) : 0;
                            }
                        }

                        try
                        {
                            rescaleSlope = file.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleSlope);
                        }
                        catch
                        {
                            try
                            {
                                rescaleSlope = file.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleSlope);
                            }
                            catch
                            {
                                Debug.LogWarning("Rescale Slope missing from Shared Functional Groups Sequence and Per Frame Functional Groups Sequence, using general Rescale Slope value");
                                rescaleSlope = file.Dataset.Contains(DicomTag.RescaleSlope) ? file.Dataset.Get<double>(DicomTag.RescaleSlope) : 1;
                            }
                        }

                        // Rows and Columns come from the top-level tags, not from the pixel data,
                        // and are read again for every frame below.
                        rows = file.Dataset.Get<int>(DicomTag.Rows);
                        columns = file.Dataset.Get<int>(DicomTag.Columns);

                        // Sums NumberOfFrames over all files once. The buffer holds rows × columns
                        // × total frames, so 2 files of 100 frames at 512 × 512 give 52,428,800
                        // shorts.
                        for (int i = 0; i < files.Count; i++)
                        {
                            noOfTotalPixels += files[i].Dataset.Get<int>(DicomTag.NumberOfFrames);
                        }

                        rawImageData = new short[checked(rows * columns * noOfTotalPixels)];
                    }

                    //For each frame this file contains!
                    for (int frameNumber = noOfFrames - 1; frameNumber >= 0; frameNumber--)
                    {
                        //Give frame number to pixeldatatool, and get corresponding slice
                        IPixelData PixelDataTool = PixelDataFactory.Create(pixelData, frameNumber);

                        // Re-read for every frame. Frames are visited from the highest frame
                        // number down to 0, so each file's frames land in the buffer in reverse
                        // order.
                        rows = file.Dataset.Get<int>(DicomTag.Rows);
                        columns = file.Dataset.Get<int>(DicomTag.Columns);

                        // There are no length checks here. A frame shorter than rows × columns, or
                        // a copy past the buffer's end, throws, and the outer catch turns that
                        // into a null result.
                        if (PixelDataTool is GrayscalePixelDataS16)
                        {
                            GrayscalePixelDataS16 grayscalePixelDataS16 = (GrayscalePixelDataS16)PixelDataTool;
                            short[] data = grayscalePixelDataS16.Data;
                            int pixelDataIndex = 0;

                            for (int r = 0; r < rows; r++)
                            {
                                for (int c = 0; c < columns; c++)
                                {
                                    if (data[pixelDataIndex] < minimumPixelData)
                                        minimumPixelData = data[pixelDataIndex];

                                    rawImageData[dataIndex++] = data[pixelDataIndex++];
                                }
                            }
                        }
                        else if (PixelDataTool is GrayscalePixelDataU16)
                        {
                            GrayscalePixelDataU16 grayscalePixelDataU16 = (GrayscalePixelDataU16)PixelDataTool;
                            ushort[] data = grayscalePixelDataU16.Data;
                            int pixelDataIndex = 0;

                            for (int r = 0; r < rows; r++)
                            {
                                for (int c = 0; c < columns; c++)
                                {
                                    if (data[pixelDataIndex] < minimumPixelData)
                                        minimumPixelData = (short)data[pixelDataIndex];

                                    rawImageData[dataIndex++] = (short)data[pixelDataIndex++];
                                }
                            }
                        }
                        else
                        {
                            // Unlike the per-slice loader, the frame loop continues. dataIndex
                            // does not advance, so the next frame fills this frame's place and the
                            // buffer's tail stays zero before rescaling.
                            NotificationUtility.IssueError("UnsuitableDICOM");
                        }
                    }
                }

                // Same truncating double rescale as the per-slice loader, using values from the
                // first file visited. There is no OrthoAnkle special case on this path.
                for (int x = 0; x < rawImageData.Length; x++)
                {
                    rawImageData[x] = (short)(rescaleSlope * rawImageData[x] + rescaleIntercept);
                }

                string accessionNumber = files[0].Dataset.Get<string>(DicomTag.AccessionNumber, "N/A");
                string patientName = files[0].Dataset.Get<string>(DicomTag.PatientName, "N/A");
                string patientID = files[0].Dataset.Get<string>(DicomTag.PatientID, "N/A");
                string bodyPart = files[0].Dataset.Get<string>(DicomTag.BodyPartExamined, "N/A");
                string laterality = files[0].Dataset.Get<string>(DicomTag.Laterality, "N/A");
                // imageID comes from SOPInstanceUID here, not from the ImageID tag that the
                // per-slice loader reads.
                string imageID = files[0].Dataset.Get<string>(DicomTag.SOPInstanceUID, "N/A");

                // Rows and columns are read as float and cast back to int. The third dimension is
                // the total frame count across all files.
                Vector3Int imageDimensions = new Vector3Int((int)files[0].Dataset.Get<float>(DicomTag.Rows), (int)files[0].Dataset.Get<float>(DicomTag.Columns), noOfTotalPixels);

                return new MedicalImage<short>(rawImageData, imageDimensions, fileSpecificImageSize, straightenedDicomToPatient, accessionNumber, patientName, patientID, bodyPart, laterality, imageID, false, files[0].Dataset);
            }
            catch (Exception e)
            {
                Debug.Log(e.ToString());

                return null;
            }
        }

        /// <summary>
        /// Header-only counterpart of the enhanced loader. huValues is passed to MedicalImage
        /// unchanged, and dimensions, voxel size and matrix are derived as in
        /// LoadEnhancedDicomImages. Any exception is logged and null is returned.
        /// </summary>
        private static MedicalImage<short> LoadEnhancedDicomImages(IReadOnlyList<DicomFile> files, short[] huValues)
        {
            try
            {
                float sliceThickness;
                try
                {
                    sliceThickness = files[0].Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelMeasuresSequence).Items[0].Get<float>(DicomTag.SliceThickness);
                }
                catch
                {
                    sliceThickness = files[0].Dataset.Get<float>(DicomTag.SliceThickness);
                }

                // The sign only chooses which file is used below when more than one file is given.
                float dicomOrientation = EnhancedDicomPatientOrientation(files);

                Vector3 fileSpecificImageSize = new Vector3(sliceThickness, sliceThickness, sliceThickness);
                Vector3 acutalImageSize = new Vector3(fileSpecificImageSize.y, fileSpecificImageSize.x, fileSpecificImageSize.z);
                Matrix4x4 straightenedDicomToPatient = Matrix4x4.Scale(acutalImageSize);

                int rows = 0;
                int columns = 0;

                int noOfFrames = 0;
                int noOfTotalPixels = 0;

                int fileCount = files.Count;
                // The total frame count across all files becomes the third dimension.
                for (int i = 0; i < files.Count; i++)
                {
                    noOfTotalPixels += files[i].Dataset.Get<int>(DicomTag.NumberOfFrames);
                }

                //We get the first dicom image, Enhanced dicom images only contains 1 file.
                DicomFile file = files.Count == 1 ? files[0] : files[dicomOrientation > 0 ? fileCount - 1 : 0];

                //Find rescale slope and intercept
                {
                    //We get the dicom files. These Dicom images contain a huge list of frames that are connected with eachother.
                    DicomPixelData pixelData = DicomPixelData.Create(file.Dataset);

                    try
                    {
                        file.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleIntercept);
                    }
                    catch
                    {
                        try
                        {
                            file.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleIntercept);
                        }
                        catch
                        {
                            Debug.LogWarning("Rescale Intercept missing from Shared Functional Groups Sequence and Per Frame Functional Groups Sequence, using general Rescale Intercept value");
                            if (file.Dataset.Contains(DicomTag.RescaleIntercept))
                                file.Dataset.Get<double>(DicomTag.RescaleIntercept);
                        }
                    }

                    try
                    {
                        file.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleSlope);
                    }
                    catch
                    {
                        try
                        {
                            file.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelValueTransformationSequence).Items[0].Get<double>(DicomTag.RescaleSlope);
                        }
                        catch
                        {
                            Debug.LogWarning("Rescale Slope missing from Shared Functional Groups Sequence and Per Frame Functional Groups Sequence, using general Rescale Slope value");
                            if (file.Dataset.Contains(DicomTag.RescaleSlope))
                                file.Dataset.Get<double>(DicomTag.RescaleSlope);
                        }
                    }

                    file.Dataset.Get<int>(DicomTag.Rows);
                    file.Dataset.Get<int>(DicomTag.Columns);
                }

                string accessionNumber = files[0].Dataset.Get<string>(DicomTag.AccessionNumber, "N/A");
                string patientName = files[0].Dataset.Get<string>(DicomTag.PatientName, "N/A");
                string patientID = files[0].Dataset.Get<string>(DicomTag.PatientID, "N/A");
                string bodyPart = files[0].Dataset.Get<string>(DicomTag.BodyPartExamined, "N/A");
                string laterality = files[0].Dataset.Get<string>(DicomTag.Laterality, "N/A");
                string imageID = files[0].Dataset.Get<string>(DicomTag.SOPInstanceUID, "N/A");

                Vector3Int imageDimensions = new Vector3Int((int)files[0].Dataset.Get<float>(DicomTag.Rows), (int)files[0].Dataset.Get<float>(DicomTag.Columns), noOfTotalPixels);

                return new MedicalImage<short>(huValues, imageDimensions, fileSpecificImageSize, straightenedDicomToPatient, accessionNumber, patientName, patientID, bodyPart, laterality, imageID, false, files[0].Dataset);
            }
            catch (Exception e)
            {
                Debug.Log(e.ToString());

                return null;
            }
        }

        /// <summary>
        /// Computes two results from the first and last files. It returns the determinant of a
        /// voxel-to-patient matrix, whose sign sets the per-slice loader's reading direction, and
        /// it sets straightenedDicomToPatient and distortedSeries for this thread. Values come from
        /// item 0 of the per-frame sequences where present, otherwise from the shared sequence or
        /// the top-level tags. For null or empty input it returns 0 without touching the
        /// thread-static fields.
        /// </summary>
        private static float DicomPatientOrientation(IReadOnlyList<DicomFile> files)
        {
            if (files == null || files.Count == 0)
                return 0;

            DicomFile firstDicomFile = files[0];

            float[] pixelSpacing;

            try
            {
                // Tries the shared functional groups first, then the top-level PixelSpacing tag.
                // Both index 0 and index 1 must exist.
                pixelSpacing = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelMeasuresSequence).Items[0].Get<float[]>(DicomTag.PixelSpacing);
            }
            catch
            {
                pixelSpacing = firstDicomFile.Dataset.Get<float[]>(DicomTag.PixelSpacing);
            }

            float pixelX = pixelSpacing[0];
            float pixelY = pixelSpacing[1];
            // The file count serves as the slice count in the step terms below.
            float length = files.Count;

            //Get vectors for first and last slices
            float[] firstSlice;
            try
            {
                firstSlice = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlanePositionSequence).Items[0].Get<float[]>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                firstSlice = firstDicomFile.Dataset.Get<float[]>(DicomTag.ImagePositionPatient);
            }

            float[] orientation;
            try
            {
                orientation = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlaneOrientationSequence).Items[0].Get<float[]>(DicomTag.ImageOrientationPatient);
            }
            catch
            {
                try
                {
                    orientation = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlaneOrientationSequence).Items[0].Get<float[]>(DicomTag.ImageOrientationPatient);
                }
                catch
                {
                    orientation = firstDicomFile.Dataset.Get<float[]>(DicomTag.ImageOrientationPatient);
                }
            }

            // Only the first and last files are read. Slices in between do not affect the
            // orientation, step or distortion test.
            DicomFile lastDicomFile = files[files.Count - 1];

            float[] lastSlice;
            try
            {
                lastSlice = lastDicomFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlanePositionSequence).Items[0].Get<float[]>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                lastSlice = lastDicomFile.Dataset.Get<float[]>(DicomTag.ImagePositionPatient);
            }

            // Columns 0 and 1 hold the row and column direction cosines scaled by spacing, column
            // 2 the step from one slice to the next, and column 3 the first slice's position. The
            // x and y rows are negated. Only the determinant of this matrix is used.
            Matrix4x4 dicomToPatient = new Matrix4x4();

            dicomToPatient.m00 = -orientation[3] * pixelX;
            dicomToPatient.m01 = -orientation[0] * pixelY;
            // (first − last) / (1 − count) equals (last − first) / (count − 1), the step per
            // slice. With a first x of 0, a last x of 90 and 10 files, the step is 10.
            dicomToPatient.m02 = -(firstSlice[0] - lastSlice[0]) / (1 - length);
            dicomToPatient.m03 = -firstSlice[0];

            dicomToPatient.m10 = -orientation[4] * pixelX;
            dicomToPatient.m11 = -orientation[1] * pixelY;
            dicomToPatient.m12 = -(firstSlice[1] - lastSlice[1]) / (1 - length);
            dicomToPatient.m13 = -firstSlice[1];

            dicomToPatient.m20 = orientation[5] * pixelX;
            dicomToPatient.m21 = orientation[2] * pixelY;
            dicomToPatient.m22 = (firstSlice[2] - lastSlice[2]) / (1 - length);
            dicomToPatient.m23 = firstSlice[2];

            dicomToPatient.m30 = dicomToPatient.m31 = dicomToPatient.m32 = 0;
            dicomToPatient.m33 = 1;

            // Reversing the slice order negates column 2 and so flips the determinant's sign. This
            // is why LoadDicomImages reverses its loop when the value is positive.
            float dicomOrientation = dicomToPatient.determinant;

            //SLICE DIRECTION AND POSITION
            straightenedDicomToPatient = Matrix4x4.zero;
            // The field was just reset to zero, so LoadDicomImages falls back to a scale matrix
            // unless the distortion test below replaces it.
            float[] firstImagePositionPatient;
            try
            {
                firstImagePositionPatient = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlanePositionSequence).Items[0].Get<float[]>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                firstImagePositionPatient = firstDicomFile.Dataset.Get<float[]>(DicomTag.ImagePositionPatient);
            }
            float[] lastImagePositionPatient;
            try
            {
                lastImagePositionPatient = files[files.Count - 1].Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlanePositionSequence).Items[0].Get<float[]>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                lastImagePositionPatient = files[files.Count - 1].Dataset.Get<float[]>(DicomTag.ImagePositionPatient);
            }

            Vector3 firstPos = new Vector3(firstImagePositionPatient[0], firstImagePositionPatient[1], firstImagePositionPatient[2]);
            Vector3 lastPos = new Vector3(lastImagePositionPatient[0], lastImagePositionPatient[1], lastImagePositionPatient[2]);

            // Unit direction from the first slice position to the last, compared with the plane
            // normal below.
            Vector3 sliceDirection = (lastPos-firstPos).normalized;

            // Average step between neighbouring slices. A first position of (0, 0, 0), a last of
            // (0, 0, 45) and 10 files give (0, 0, 5).
            Vector3 d = (lastPos - firstPos) / (files.Count - 1);

            //VOXEL DIRECTION
            float[] imageOrientationPatient;
            try
            {
                imageOrientationPatient = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlaneOrientationSequence).Items[0].Get<float[]>(DicomTag.ImageOrientationPatient);
            }
            catch
            {
                try
                {
                    imageOrientationPatient = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlaneOrientationSequence).Items[0].Get<float[]>(DicomTag.ImageOrientationPatient);
                }
                catch
                {
                    imageOrientationPatient = firstDicomFile.Dataset.Get<float[]>(DicomTag.ImageOrientationPatient);
                }
            }
            
            Vector3 x = new Vector3(imageOrientationPatient[0], imageOrientationPatient[1], imageOrientationPatient[2]).normalized;
            Vector3 y = new Vector3(imageOrientationPatient[3], imageOrientationPatient[4], imageOrientationPatient[5]).normalized;

            // Normal of the image plane, from the cross product of the row and column direction
            // cosines.
            Vector3 z = Vector3.Cross(x, y).normalized;
            
            // Flips d so it points along the normal, which makes dz non-negative whatever the file
            // order.
            if ((Vector3.Dot(d, z) < 0))
            {
                d = -d;
            }
            
            // dx, dy and dz express the slice step in the image's own axes. For a stack that steps
            // straight along the normal, dx and dy are near 0.
            float dx = Vector3.Dot(d, x);
            float dy = Vector3.Dot(d, y);
            float dz = Vector3.Dot(d, z);
            
            // Cosine of the angle between the normal and the stack direction. Below 0.99, roughly
            // an 8 degree lean, the series counts as distorted. A direction of (0.2, 0, 0.98)
            // against a normal of (0, 0, 1) gives 0.98, so that series is flagged.
            var dzNorm = System.Math.Abs(Vector3.Dot(z, sliceDirection));
            // This is static state of the load's thread. Its value belongs to the most recent
            // DicomPatientOrientation call and is read later by the loaders.
            distortedSeries = false;
            
            if (dzNorm < 0.99f)
            {
                distortedSeries = true;
            }
            
            // Sheared scale matrix. The diagonal holds pixelY, pixelX and dz, and column 2 adds dy
            // and dx per slice, so each slice is shifted within the plane by the in-plane part of
            // the step. m33 is 1 and every other entry stays 0.
            Matrix4x4 matrix = new Matrix4x4();
            
            matrix.m00 = pixelY;
            matrix.m02 = dy;
            matrix.m11 = pixelX;
            matrix.m12 = dx;
            
            matrix.m22 = dz;
            
            matrix.m33 = 1;
            
            // Only a distorted series stores this matrix; otherwise the field keeps the zero set
            // above.
            straightenedDicomToPatient = distortedSeries ? matrix : straightenedDicomToPatient;

            return dicomOrientation;
        }

        /// <summary>
        /// Builds the same matrix as DicomPatientOrientation and returns its determinant, logging a
        /// warning at each fallback, but sets neither thread-static field. It returns 0 for null or
        /// empty input. A positive result makes LoadEnhancedDicomImages walk the files backwards.
        /// </summary>
        private static float EnhancedDicomPatientOrientation(IReadOnlyList<DicomFile> files)
        {
            if (files == null || files.Count == 0)
                return 0;

            DicomFile firstDicomFile = files[0];

            float[] pixelSpacing;
            try
            {
                pixelSpacing = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelMeasuresSequence).Items[0].Get<float[]>(DicomTag.PixelSpacing);
            }
            catch
            {
                Debug.LogWarning("Pixel Spacing missing from Shared Functional Groups Sequence, using general Pixel Spacing value");
                pixelSpacing = firstDicomFile.Dataset.Get<float[]>(DicomTag.PixelSpacing);
            }
            float pixelX = pixelSpacing[0];
            float pixelY = pixelSpacing[1];
            float length = files.Count;

            //Get vectors for first and last slices
            float[] firstSlice;
            try
            {
                firstSlice = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlanePositionSequence).Items[0].Get<float[]>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                Debug.LogWarning("Image Position Patient missing from Per Frame Functional Groups Sequence, using general Image Position Patient value");
                firstSlice = firstDicomFile.Dataset.Get<float[]>(DicomTag.ImagePositionPatient);
            }

            float[] orientation;
            try
            {
                orientation = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlaneOrientationSequence).Items[0].Get<float[]>(DicomTag.ImageOrientationPatient);
            }
            catch
            {
                try
                {
                    orientation = firstDicomFile.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlaneOrientationSequence).Items[0].Get<float[]>(DicomTag.ImageOrientationPatient);
                }
                catch
                {
                    Debug.LogWarning("Image Orientation Patient missing from Shared Functional Groups Sequence and Per Frame Functional Groups Sequence, using general Image Orientation Patient value");
                    orientation = firstDicomFile.Dataset.Get<float[]>(DicomTag.ImageOrientationPatient);
                }
            }

            DicomFile lastDicomFile = files[files.Count - 1];

            float[] lastSlice;
            try
            {
                lastSlice = lastDicomFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlanePositionSequence).Items[0].Get<float[]>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                Debug.LogWarning("Image Position Patient missing from Per Frame Functional Groups Sequence, using general Image Position Patient value");
                lastSlice = lastDicomFile.Dataset.Get<float[]>(DicomTag.ImagePositionPatient);
            }

            Matrix4x4 dicomToPatient = new Matrix4x4();

            dicomToPatient.m00 = -orientation[3] * pixelX;
            dicomToPatient.m01 = -orientation[0] * pixelY;
            dicomToPatient.m02 = -(firstSlice[0] - lastSlice[0]) / (1 - length);
            dicomToPatient.m03 = -firstSlice[0];

            dicomToPatient.m10 = -orientation[4] * pixelX;
            dicomToPatient.m11 = -orientation[1] * pixelY;
            dicomToPatient.m12 = -(firstSlice[1] - lastSlice[1]) / (1 - length);
            dicomToPatient.m13 = -firstSlice[1];

            dicomToPatient.m20 = orientation[5] * pixelX;
            dicomToPatient.m21 = orientation[2] * pixelY;
            dicomToPatient.m22 = (firstSlice[2] - lastSlice[2]) / (1 - length);
            dicomToPatient.m23 = firstSlice[2];

            dicomToPatient.m30 = dicomToPatient.m31 = dicomToPatient.m32 = 0;
            dicomToPatient.m33 = 1;

            float dicomOrientation = dicomToPatient.determinant;
            
            return dicomOrientation;
        }

        /// <summary>
        /// Determines the dimensions of the series represented
        /// by the input DICOM files.
        /// </summary>
        /// <param name="files"> The dicom files that describe the series</param>
        /// <returns>The dimensions of the represented volume</returns>
        private static Vector3 DicomDimensions(IReadOnlyList<DicomFile> files)
        {
            // Fewer than two files give (1, 1, 1), because no slice gap can be measured. Enhanced
            // data does not use this method.
            if (files == null || files.Count <= 1)
            {
                return Vector3.one;
            }

            DicomFile firstFile = files[0];

            float[] pixelSpacing;
            try
            {
                pixelSpacing = firstFile.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelMeasuresSequence).Items[0].Get<float[]>(DicomTag.PixelSpacing);
            }
            catch
            {
                pixelSpacing = firstFile.Dataset.Get<float[]>(DicomTag.PixelSpacing);
            }
            float pixelX = pixelSpacing[0];
            float pixelY = pixelSpacing[1];
            float length = files.Count;

            float[] firstSlice;
            try
            {
                firstSlice = firstFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlanePositionSequence).Items[0].Get<float[]>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                firstSlice = firstFile.Dataset.Get<float[]>(DicomTag.ImagePositionPatient);
            }

            DicomFile lastFile = files[files.Count - 1];

            float[] lastSlice;
            try
            {
                lastSlice = lastFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlanePositionSequence).Items[0].Get<float[]>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                lastSlice = lastFile.Dataset.Get<float[]>(DicomTag.ImagePositionPatient);
            }

            // The Euclidean distance from the first position to the last, divided by count − 1,
            // gives the mean gap. A first position of (0, 0, 0), a last of (0, 0, 45) and 10 files
            // give 45 / 9 = 5.
            float sliceWidth = Mathf.Pow(lastSlice[0] - firstSlice[0], 2) + Mathf.Pow(lastSlice[1] - firstSlice[1], 2) + Mathf.Pow(lastSlice[2] - firstSlice[2], 2);
            sliceWidth = Mathf.Sqrt(sliceWidth) / (length - 1);

            // pixelX and pixelY are PixelSpacing[0] and [1] in stored order. LoadDicomImages swaps
            // them only for its fallback matrix.
            return new Vector3(pixelX, pixelY, sliceWidth);
        }

        /// <summary>
        /// Walks the patient, study, series and image records in that order and returns false at
        /// the first image record whose referenced file is missing. A DICOMDIR with no image
        /// records counts as valid. Files are located relative to the folder that holds the
        /// DICOMDIR. Errors from DicomDirectory.Open are not caught here.
        /// </summary>
        public static bool IsDicomDirValid(string path)
        {
            string folderPath = Directory.GetParent(path).FullName;

            DicomDirectory dicomDirectory = DicomDirectory.Open(path);

            foreach (DicomDirectoryRecord patientDicomDirectoryRecord in dicomDirectory.RootDirectoryRecordCollection)
            {
                foreach (DicomDirectoryRecord studyDicomDirectoryRecord in patientDicomDirectoryRecord.LowerLevelDirectoryRecordCollection)
                {
                    foreach (DicomDirectoryRecord seriesDicomDirectoryRecord in studyDicomDirectoryRecord.LowerLevelDirectoryRecordCollection)
                    {
                        foreach (DicomDirectoryRecord imageDicomDirectoryRecord in seriesDicomDirectoryRecord.LowerLevelDirectoryRecordCollection)
                        {
                            // ReferencedFileID holds path components. Path.Combine joins them with
                            // the platform separator before they are appended to the folder path.
                            if (!File.Exists(folderPath + Path.DirectorySeparatorChar + Path.Combine(imageDicomDirectoryRecord.Get<string[]>(DicomTag.ReferencedFileID))))
                            {
                                Debug.Log("Files missing from DICOMDIR, using standard file parsing");
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the patient → study → series tree from the DICOMDIR records. Each image record
        /// becomes a file path passed to its series' AddFileToSeries. Two passes run over the
        /// records: the first only counts image records, so progress can be reported as a fraction.
        /// </summary>
        public static DicomStructure ParseDicomDirInfo(string path, DicomDirProgressCallback progressCallback = null)
        {
            DicomStructure dicomStructure = new DicomStructure();

            string folderPath = Directory.GetParent(path).FullName;

            DicomDirectory dicomDirectory = DicomDirectory.Open(path);

            Patient patient;
            Study study;
            Series series;

            // Counted before the build so each report is done / total. The callback is only called
            // inside the image loop, so with zero image records the division is never reached.
            int totalCalculatedIterations = 0;
            int numberOfIterations = 0;

            foreach (DicomDirectoryRecord patientDicomDirectoryRecord in dicomDirectory.RootDirectoryRecordCollection)
            {
                foreach (DicomDirectoryRecord studyDicomDirectoryRecord in patientDicomDirectoryRecord.LowerLevelDirectoryRecordCollection)
                {
                    foreach (DicomDirectoryRecord seriesDicomDirectoryRecord in studyDicomDirectoryRecord.LowerLevelDirectoryRecordCollection)
                    {
                        foreach (DicomDirectoryRecord imageDicomDirectoryRecord in seriesDicomDirectoryRecord.LowerLevelDirectoryRecordCollection)
                        {
                            ++totalCalculatedIterations;
                        }
                    }
                }
            }

            foreach (DicomDirectoryRecord patientDicomDirectoryRecord in dicomDirectory.RootDirectoryRecordCollection)
            {
                // Tags missing from a record become empty strings.
                patient = new Patient(patientDicomDirectoryRecord.Get<string>(DicomTag.PatientName, ""), patientDicomDirectoryRecord.Get<string>(DicomTag.PatientID, ""), patientDicomDirectoryRecord.Get<string>(DicomTag.PatientComments, ""));

                foreach (DicomDirectoryRecord studyDicomDirectoryRecord in patientDicomDirectoryRecord.LowerLevelDirectoryRecordCollection)
                {
                    study = new Study(studyDicomDirectoryRecord.Get<string>(DicomTag.StudyInstanceUID, ""), studyDicomDirectoryRecord.Get<string>(DicomTag.StudyID, ""), studyDicomDirectoryRecord.Get<string>(DicomTag.AccessionNumber, ""), studyDicomDirectoryRecord.Get<string>(DicomTag.StudyDate, ""), studyDicomDirectoryRecord.Get<string>(DicomTag.StudyTime, ""), studyDicomDirectoryRecord.Get<string>(DicomTag.StudyDescription, ""));

                    foreach (DicomDirectoryRecord seriesDicomDirectoryRecord in studyDicomDirectoryRecord.LowerLevelDirectoryRecordCollection)
                    {
                        // ImageType values 0 and 1 are joined with "/", so ORIGINAL and PRIMARY
                        // give ORIGINAL/PRIMARY. Missing values leave an empty part.
                        series = new Series(seriesDicomDirectoryRecord.Get<string>(DicomTag.SeriesInstanceUID, ""), seriesDicomDirectoryRecord.Get<string>(DicomTag.SeriesNumber, ""), seriesDicomDirectoryRecord.Get<string>(DicomTag.SeriesDate, ""), seriesDicomDirectoryRecord.Get<string>(DicomTag.SeriesTime, ""), seriesDicomDirectoryRecord.Get<string>(DicomTag.SeriesDescription, ""), seriesDicomDirectoryRecord.Get<string>(DicomTag.ImageType, 0, "") + "/" + seriesDicomDirectoryRecord.Get<string>(DicomTag.ImageType, 1, ""), seriesDicomDirectoryRecord.Get<string>(DicomTag.Modality, ""), seriesDicomDirectoryRecord.Get<string>(DicomTag.BodyPartExamined, ""));

                        foreach (DicomDirectoryRecord imageDicomDirectoryRecord in seriesDicomDirectoryRecord.LowerLevelDirectoryRecordCollection)
                        {
                            try
                            {
                                // A file whose path building or AddFileToSeries throws is logged
                                // and skipped. Its series, study and patient are still added.
                                series.AddFileToSeries(folderPath + Path.DirectorySeparatorChar + Path.Combine(imageDicomDirectoryRecord.Get<string[]>(DicomTag.ReferencedFileID)));
                            }
                            catch(Exception e)
                            {
                                Debug.LogError(e.ToString());
                            }

                            // Counted even when adding the file failed, so progress still reaches
                            // 1.0 at the last image record.
                            ++numberOfIterations;

                            if (progressCallback != null)
                                progressCallback((float)numberOfIterations / totalCalculatedIterations);
                        }

                        // Every series record is added, even one whose image records all failed.
                        study.AddSeries(series);
                    }

                    patient.AddStudy(study);
                }

                dicomStructure.AddPatient(patient);
            }

            return dicomStructure;
        }

        /// <summary>
        /// Builds the same tree by opening every file under path, subfolders included. Anything
        /// that throws along the way is logged by its message and skipped. Patients, studies and
        /// series are matched by PatientID, StudyInstanceUID and SeriesInstanceUID, so files
        /// lacking an ID fall back to the same default and are grouped together. Each series takes
        /// its descriptive tags from the first file seen for it.
        /// </summary>
        public static DicomStructure ParseDicomFilesInFolder(string path)
        {
            DicomStructure dicomStructure = new DicomStructure();

            // Every file is collected whatever its extension, so non-DICOM files go through
            // DicomFile.Open and end in the catch.
            string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);

            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    DicomFile dicomfile = DicomFile.Open(files[i]);

                    //FIRST CHECK IF THE PATIENT LIST CONTAINS THE PATIENT, THEN ADD STUDY ETC.
                    string patientID = dicomfile.Dataset.Get<string>(DicomTag.PatientID, "");
                    string studyID = dicomfile.Dataset.Get<string>(DicomTag.StudyInstanceUID, "");
                    string seriesID = dicomfile.Dataset.Get<string>(DicomTag.SeriesInstanceUID, "");

                    string seriesNumber = dicomfile.Dataset.Get<string>(DicomTag.SeriesNumber, ""); 

                    string fileName = dicomfile.File.Name;

                    // The ID lists are checked before each add, so a repeated ID reuses the
                    // existing patient, study or series instead of creating a duplicate.
                    if (!dicomStructure.patientIDs.Contains(patientID))
                    {
                        dicomStructure.AddPatient(new Patient(dicomfile.Dataset.Get<string>(DicomTag.PatientName, ""), patientID, dicomfile.Dataset.Get<string>(DicomTag.PatientComments, "")));
                    }

                    if (!dicomStructure.GetPatient(patientID).studyIDs.Contains(studyID))
                    {
                        dicomStructure.GetPatient(patientID).AddStudy(new Study(studyID, dicomfile.Dataset.Get<string>(DicomTag.StudyID, ""), dicomfile.Dataset.Get<string>(DicomTag.AccessionNumber, ""), dicomfile.Dataset.Get<string>(DicomTag.StudyDate, ""), dicomfile.Dataset.Get<string>(DicomTag.StudyTime, ""), dicomfile.Dataset.Get<string>(DicomTag.StudyDescription, "")));
                    }

                    if (!dicomStructure.GetPatient(patientID).GetStudy(studyID).seriesIDs.Contains(seriesID))
                    {
                        // Here ImageType and Modality default to "N/A", while ParseDicomDirInfo
                        // uses empty strings.
                        dicomStructure.GetPatient(patientID).GetStudy(studyID).AddSeries(new Series(seriesID, seriesNumber, dicomfile.Dataset.Get<string>(DicomTag.SeriesDate, ""), dicomfile.Dataset.Get<string>(DicomTag.SeriesTime, ""), dicomfile.Dataset.Get<string>(DicomTag.SeriesDescription, ""), dicomfile.Dataset.Get<string>(DicomTag.ImageType, 0, "N/A") + "/" + dicomfile.Dataset.Get<string>(DicomTag.ImageType, 1, "N/A"), dicomfile.Dataset.Get<string>(DicomTag.Modality, "N/A"), dicomfile.Dataset.Get<string>(DicomTag.BodyPartExamined, "")));
                    }

                    dicomStructure.GetPatient(patientID).GetStudy(studyID).GetSeries(seriesID).AddFileToSeries(fileName);
                }
                catch(Exception ex)
                {
                    Debug.Log(ex.Message);
                }
            }

            return dicomStructure;
        }

        /// <summary>
        /// Sorts series.files in place by each file's offset along its plane normal, ascending,
        /// then drops slices whose pixel spacing, rows or columns differ from the most common
        /// value. With removeFirst, the file with the lowest InstanceNumber is removed once per
        /// series; firstFileRemoved stops later calls from dropping more. Returns series.files
        /// itself, not a copy.
        /// </summary>
        public static List<DicomFile> SortSlices(Series series, bool removeFirst = false)
        {
            // GetSliceOffset runs for both sides of every comparison and re-reads tags each time.
            // A file missing orientation or position tags makes List.Sort throw an
            // InvalidOperationException that wraps the original error.
            series.files.Sort((x, y) => GetSliceOffset(x).CompareTo(GetSliceOffset(y)));

            RemoveNonuniformSlices(series);

            // Requires more than one file, so removing one never empties the series.
            if (removeFirst && !series.firstFileRemoved && series.files.Count > 1)
            {
                // The lowest InstanceNumber wins regardless of sort position, and the scan stops
                // at the first file numbered 1.
                int minimumInstanceNumber = int.MaxValue;
                DicomFile firstSlice = null;

                foreach (DicomFile file in series.files)
                {
                    try
                    {
                        int instanceNumber = file.Dataset.Get<int>(DicomTag.InstanceNumber);

                        if (instanceNumber < minimumInstanceNumber)
                        {
                            minimumInstanceNumber = instanceNumber;
                            firstSlice = file;

                            if (instanceNumber == 1)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A file without a readable InstanceNumber is logged and skipped. If no
                        // file has one, nothing is removed and the flag stays false.
                        Debug.Log("Could not get instance number: " + e.Message);
                    }
                }

                if (firstSlice != null)
                {
                    // Removal is by reference, so only that exact DicomFile object leaves the
                    // list.
                    series.files.Remove(firstSlice);
                    series.firstFileRemoved = true;
                }
            }

            return series.files;
        }

        /// <summary>
        /// Signed distance of the slice origin along the plane normal: the dot product of the unit
        /// normal with ImagePositionPatient. Row cosines (1, 0, 0) and column cosines (0, 1, 0)
        /// give a normal of (0, 0, 1), so a position of (10, 20, -35) gives -35. Sorting by
        /// ascending offset orders the slices along the normal.
        /// </summary>
        private static float GetSliceOffset(DicomFile file)
        {
            float[] orientationPatient;
            try
            {
                // Uses the same three-step lookup as elsewhere: per-frame item 0, then shared item
                // 0, then the top-level tag. Only the last step can throw out of this method.
                orientationPatient = file.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlaneOrientationSequence).Items[0].Get<float[]>(DicomTag.ImageOrientationPatient);
            }
            catch
            {
                try
                {
                    orientationPatient = file.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlaneOrientationSequence).Items[0].Get<float[]>(DicomTag.ImageOrientationPatient);
                }
                catch
                {
                    orientationPatient = file.Dataset.Get<float[]>(DicomTag.ImageOrientationPatient);
                }
            }
            Vector3 imageOrientationX = new Vector3(orientationPatient[0], orientationPatient[1], orientationPatient[2]);
            Vector3 imageOrientationY = new Vector3(orientationPatient[3], orientationPatient[4], orientationPatient[5]);
            Vector3 imageOrientationNormal = Vector3.Cross(imageOrientationX, imageOrientationY).normalized;

            float[] positionPatient;
            try
            {
                positionPatient = file.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PlanePositionSequence).Items[0].Get<float[]>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                positionPatient = file.Dataset.Get<float[]>(DicomTag.ImagePositionPatient);
            }

            Vector3 imagePositionPatient = new Vector3(positionPatient[0], positionPatient[1], positionPatient[2]);

            // Only the component along the normal counts, so in-plane shifts between slices do not
            // change the order.
            float sliceOffset = Vector3.Dot(imageOrientationNormal, imagePositionPatient);

            return sliceOffset;
        }
        /// <summary>
        /// Keeps only the slices that match the most common pixel spacing, then the most common row
        /// count, then the most common column count. All three tallies are taken once before any
        /// removal, so each filter uses the majority of the original list.
        /// </summary>
        private static void RemoveNonuniformSlices(Series series)
        {
            // Keys are float arrays, so the ArrayUtility comparer decides which spacings count as
            // equal. The removal pass below compares with SequenceEqual.
            Dictionary<float[], int> pixelSpacingDictionary = new Dictionary<float[], int>(new ArrayUtility.FloatArrayComparer());
            Dictionary<int, int> rowDictonary = new Dictionary<int, int>();
            Dictionary<int, int> columnDictionary = new Dictionary<int, int>();

            foreach (DicomFile file in series.files)
            {
                float[] pixelSpacing;
                try
                {
                    pixelSpacing = file.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelMeasuresSequence).Items[0].Get<float[]>(DicomTag.PixelSpacing);
                }
                catch
                {
                    pixelSpacing = file.Dataset.Get<float[]>(DicomTag.PixelSpacing);
                }
                if (pixelSpacingDictionary.ContainsKey(pixelSpacing))
                {
                    pixelSpacingDictionary[pixelSpacing]++;
                }
                else
                {
                    pixelSpacingDictionary.Add(pixelSpacing, 1);
                }

                int rows = file.Dataset.Get<int>(DicomTag.Rows);
                if (rowDictonary.ContainsKey(rows))
                {
                    rowDictonary[rows]++;
                }
                else
                {
                    rowDictonary.Add(rows, 1);
                }

                int columns = file.Dataset.Get<int>(DicomTag.Columns);
                if (columnDictionary.ContainsKey(columns))
                {
                    columnDictionary[columns]++;
                }
                else
                {
                    columnDictionary.Add(columns, 1);
                }
            }

            // Filtering runs only when more than one distinct value was seen. On a tie the value
            // enumerated first is kept, because only a strictly larger count replaces it.
            if (pixelSpacingDictionary.Count > 1)
            {
                float[] commonPixelSpacing = pixelSpacingDictionary.First().Key;
                int highestPixelSpacingCount = pixelSpacingDictionary.First().Value;
                foreach (var dictionaryEntry in pixelSpacingDictionary.Skip(1))
                {
                    if (dictionaryEntry.Value > highestPixelSpacingCount)
                    {
                        commonPixelSpacing = dictionaryEntry.Key;
                        highestPixelSpacingCount = dictionaryEntry.Value;
                    }
                }

                // After RemoveAt, i-- makes the loop re-examine the same index, which now holds
                // the next file.
                for (int i = 0; i < series.files.Count; i++)
                {
                    float[] pixelSpacing; 
                    try
                    {
                        pixelSpacing = series.files[i].Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence).Items[0].Get<DicomSequence>(DicomTag.PixelMeasuresSequence).Items[0].Get<float[]>(DicomTag.PixelSpacing);
                    }
                    catch
                    {
                        pixelSpacing = series.files[i].Dataset.Get<float[]>(DicomTag.PixelSpacing);
                    }
                    if (!pixelSpacing.SequenceEqual(commonPixelSpacing))
                    {
                        Debug.LogWarning("Slice removed due to deviating PixelSpacing value");

                        series.files.RemoveAt(i);
                        i--;
                    }
                }
            }

            // Row counts were tallied before the spacing filter ran, so the majority can include
            // files that filter already removed.
            if (rowDictonary.Count > 1)
            {
                int commonRows = rowDictonary.First().Key;
                int highestRowCount = rowDictonary.First().Value;
                foreach (var dictionaryEntry in rowDictonary.Skip(1))
                {
                    if (dictionaryEntry.Value > highestRowCount)
                    {
                        commonRows = dictionaryEntry.Key;
                        highestRowCount = dictionaryEntry.Value;
                    }
                }

                // Rows of [512, 256, 512, 512] give 512 as the common value. The 256 file at index
                // 1 is removed, and the former index 2 is checked next at index 1.
                for (int i = 0; i < series.files.Count; i++)
                {
                    if (series.files[i].Dataset.Get<int>(DicomTag.Rows) != commonRows)
                    {
                        Debug.LogWarning("Slice removed due to deviating row count");

                        series.files.RemoveAt(i);
                        i--;
                    }
                }
            }

            // Column counts were also tallied before the earlier filters, so the majority can
            // include files already removed.
            if (columnDictionary.Count > 1)
            {
                int commonColumns = columnDictionary.First().Key;
                int highestColumnCount = columnDictionary.First().Value;
                foreach (var dictionaryEntry in columnDictionary.Skip(1))
                {
                    if (dictionaryEntry.Value > highestColumnCount)
                    {
                        commonColumns = dictionaryEntry.Key;
                        highestColumnCount = dictionaryEntry.Value;
                    }
                }

                for (int i = 0; i < series.files.Count; i++)
                {
                    if (series.files[i].Dataset.Get<int>(DicomTag.Columns) != commonColumns)
                    {
                        Debug.LogWarning("Slice removed due to deviating column count");

                        series.files.RemoveAt(i);
                        i--;
                    }
                }
            }
        }
    }
}
