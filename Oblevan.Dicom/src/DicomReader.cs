using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.Imaging.Render;
using FellowOakDicom.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Oblevan.Dicom
{
    /// <summary>
    /// Class containing functions for reading DICOM files and their image data.
    /// </summary>
    public class DicomReader
    {
        public static string[] supportedImageTypes = {
            "1.2.840.10008.5.1.4.1.1.2",        // CT Image Storage
            "1.2.840.10008.5.1.4.1.1.2.1",      // Enhanced CT Image Storage
            "1.2.840.10008.5.1.4.1.1.2.2"       // Legacy Converted Enhanced CT Image Storage
        };

        private static bool isDistorted = false;

        /// <summary>
        /// Loads a specific DICOM Series (Patient-Study-Series) from the given path. Uses SeriesInstanceUID
        /// to choose the correct Series in the given DIOCM data.
        /// </summary>
        /// <param name="path">Folderpath to DICOM files</param>
        /// <param name="patientID">Patient Instance UID</param>
        /// <param name="studyInstanceUID">Study Instance UID to match.</param>
        /// <param name="seriesInstanceUID">Series Instance UID to match.</param>
        /// <param name="removeFirstFile">Determines if to remove the first DICOM file from DICOM Series.</param>
        /// <returns>Matched DicomImage or null</returns>
        public static DicomImage<short> LoadDicomImagesFromPath(string path, string patientID, string studyInstanceUID, string seriesInstanceUID, bool removeFirstFile)
        {
            // check if the given path is a directory
            if (System.IO.Directory.Exists(path))
            {
                // get the directory structure of the path
                DicomStructure dicomStructure = ParseDicomFilesInFolder(path);

                // get the selected Series from the folder
                Series selectedSeries;

                try
                {
                    selectedSeries = dicomStructure.GetPatient(patientID).GetStudy(studyInstanceUID).GetSeries(seriesInstanceUID);
                }
                catch
                {
                    foreach (Patient patient in dicomStructure.patientList)
                    {
                        foreach (Study study in patient.studyList)
                        {
                            foreach(string id in study.seriesIDs)
                            {
                                Console.WriteLine("SeriesInstanceUID: "+id);
                            }
                        }
                    }
                    Console.WriteLine("Series not found");
                    return null;
                }
                
                if (selectedSeries != null)
                {
                    // sort the DICOM slices based on the image orientation
                    DicomFile[] slices = SortSlices(selectedSeries, removeFirstFile).ToArray();

                    if (slices.Length != 0)
                    {
                        // choose the first slice to compare with the enhanced CT image storage
                        DicomFile firstSlice = slices[0];

                        // load the sorted DICOM slice data
                        return DecodeDicomImages(slices, firstSlice.Dataset.GetSingleValue<string>(DicomTag.SOPClassUID).Equals(SOP_TYPE_ENHANCED));
                    }
                    else
                    {
                        Console.WriteLine("Selected folder did not contain *.dcm files");
                        return null;
                    }
                }
                else
                {
                    Console.WriteLine("Series not found");
                    return null;
                }
            }
            else
            {
                Console.WriteLine("Invalid path");
                return null;
            }
        }

        /// <summary>
        /// Loads the first DICOM Series (Patient-Study-Series) from the given path. 
        /// </summary>
        /// <param name="path">Fodlerpath to DICOM files</param>
        /// <param name="removeFirstFile">Determines if to remove the first DICOM file from DICOM Series.</param>
        /// <returns>First DicomImage or null</returns>
        public static DicomImage<short> LoadDicomImagesFromPath(string path, bool removeFirstFile)
        {
            // check if the given path is a directory
            if (System.IO.Directory.Exists(path))
            {
                // get the directory structure of the path
                DicomStructure dicomStructure = ParseDicomFilesInFolder(path);

                // get the selected Series from the folder, in this case first of all
                Series selectedSeries;

                try
                {
                    selectedSeries = dicomStructure.GetPatient(dicomStructure.patientIDs[0])
                                                    .GetStudy(dicomStructure.GetPatient(dicomStructure.patientIDs[0]).studyIDs[0])
                                                    .GetSeries(dicomStructure.GetPatient(dicomStructure.patientIDs[0]).GetStudy(dicomStructure.GetPatient(dicomStructure.patientIDs[0]).studyIDs[0]).seriesIDs[0]);
                }
                catch
                {
                    foreach (Patient patient in dicomStructure.patientList)
                    {
                        foreach (Study study in patient.studyList)
                        {
                            foreach (string id in study.seriesIDs)
                            {
                                Console.WriteLine("SeriesInstanceUID: " + id);
                            }
                        }
                    }
                    Console.WriteLine("Series not found");
                    return null;
                }

                if (selectedSeries != null)
                {
                    // sort the DICOM slices based on the image orientation
                    DicomFile[] slices = SortSlices(selectedSeries, removeFirstFile).ToArray();

                    if (slices.Length != 0)
                    {
                        // choose the first slice to compare with the enhanced CT image storage
                        DicomFile firstSlice = slices[0];

                        // load the sorted DICOM slice data
                        return DecodeDicomImages(slices, firstSlice.Dataset.GetSingleValue<string>(DicomTag.SOPClassUID).Equals(SOP_TYPE_ENHANCED));
                    }
                    else
                    {
                        Console.WriteLine("Selected folder did not contain *.dcm files");
                        return null;
                    }
                }
                else
                {
                    Console.WriteLine("Series not found");
                    return null;
                }
            }
            else
            {
                Console.WriteLine("Invalid path");
                return null;
            }
        }

        private const string SOP_TYPE_ENHANCED = "1.2.840.10008.5.1.4.1.1.2.1";
        private const string IMPLICIT_TRANSFER_SYNTAX = "1.2.840.10008.1.2";

        /// <summary>
        /// Checks, if the given file is a readable DICOM file. The code searches the first 1000 bytes of data, since
        /// all supported image types need to contain Media Storage SOP Class UID within.
        /// 
        /// For more information:
        /// http://dicom.nema.org/dicom/2013/output/chtml/part10/chapter_6.html
        /// http://dicom.nema.org/dicom/2013/output/chtml/part10/chapter_7.html#sect_7.1
        /// </summary>
        /// <param name="file">Filepath to check</param>
        /// <returns>True if the file is a valid DICOM file.</returns>
        public static bool CheckFile(string file)
        {
            try
            {
                // set file attribute to normal, where the media and permissions allow it, as the file is only read
                try { System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal); } catch (System.UnauthorizedAccessException) { } catch (System.IO.IOException) { }

                // check, if the file is a valid DICOM file
                if (!DicomFile.HasValidHeader(file))
                {
                    Console.WriteLine("File \"" + file + "\" does not have a valid DICOM header");
                    return false;
                }

                // set the data size that are read from the file to determine the type
                int dataSize = 1000;
                byte[] dicomData = new byte[dataSize];

                // read the first 1000 bytes from the file
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(System.IO.File.Open(file, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
                {
                    // set the reader position to 133 as the first 4 bytes of array is "DICM"
                    reader.BaseStream.Seek(133, System.IO.SeekOrigin.Begin);
                    reader.Read(dicomData, 0, dataSize);
                }

                bool isImplicitType = false;

                // iterate through the read data to check the transfer syntax type
                for (int i = 0; i < dicomData.Length; i++)
                {
                    // check for the Transfer Syntax UID bytes (10004p72)
                    if (dicomData[i] == 0x0002 && dicomData[i] == 0x02 && dicomData[i + 1] == 0x00 && dicomData[i + 2] == 0x10 && dicomData[i + 3] == 0x00)
                    {
                        // get length of the byte array
                        int arrayLen = dicomData[i + 6];
                        string transferType = "";

                        // insert bytes to string
                        for (int j = 0; j < arrayLen; j++)
                        {
                            int iterator = i + j + 8;

                            if (dicomData[iterator] != 0)
                            {
                                string hex = Convert.ToChar(dicomData[iterator]).ToString();
                                transferType += hex;
                            }
                        }

                        // check settings, if the file is save-able via an implicit VR/little endian
                        isImplicitType = transferType.Equals(IMPLICIT_TRANSFER_SYNTAX);
                    }

                    // check for the SOP Media Stored UID bytes (10008.16)
                    if (dicomData[i] == 0x08)
                    {
                        if ((dicomData[i - 1] != 0x00) || (dicomData[i - 2] != 0x08))
                        {
                            if (dicomData[i] == 0x08 && dicomData[i + 1] == 0x00 && dicomData[i + 2] == 0x16 && dicomData[i + 3] == 0x00)
                            {
                                // if the transfer syntax type is implicit, the next possible file start at 4th position; otherwise at 6th one
                                int arrayLenPosition = isImplicitType ? 4 : 6;

                                // get length of the byte array
                                int arrayLen = dicomData[i + arrayLenPosition];
                                string sopClassUID = "";

                                // insert bytes to string
                                for (int j = 0; j < arrayLen; j++)
                                {
                                    int iterator = i + j + 8;

                                    if (dicomData[iterator] != 0)
                                    {
                                        string hex = Convert.ToChar(dicomData[iterator]).ToString();
                                        sopClassUID += hex;
                                    }
                                }

                                // check the found UID
                                if (string.IsNullOrEmpty(Array.Find(supportedImageTypes, x => x.Equals(sopClassUID))))
                                {
                                    return false;
                                }
                                else
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable check file: " + e.ToString());
                return false;
            }

            return false;
        }

        /// <summary>
        /// Reads the DICOM directory controller for information, such as instances, series, pateients and related data.
        /// </summary>
        /// <param name="path">Folderpath to DICOMDIR</param>
        /// <returns>DicomStrucure containing all DICOM files.</returns>
        public static DicomStructure ParseDicomDirInfo(string path)
        {
            DicomStructure dicomStructure = new DicomStructure();

            // a DirectoryRecordCollection is a bit of a misnomer, as each member of the collection is an information object model root. 
            var patientDirectoryRecord = DicomDirectory.Open(path).RootDirectoryRecordCollection;

            // Get the path of the DICOM data
            string directory = System.IO.Directory.GetParent(path).FullName;

            // Iterate through patients
            foreach (DicomDirectoryRecord patient in patientDirectoryRecord)
            {
                Patient newPatient = new Patient(patient.GetValue<string>(DicomTag.PatientID, 0));

                // Iterate through all studies
                foreach (DicomDirectoryRecord study in patient.LowerLevelDirectoryRecordCollection)
                {
                    Study newStudy = new Study(study.GetValue<string>(DicomTag.StudyInstanceUID, 0));

                    // Iterate through all Series
                    foreach (DicomDirectoryRecord series in study.LowerLevelDirectoryRecordCollection)
                    {
                        Series newSeries = new Series(series.GetValue<string>(DicomTag.SeriesInstanceUID, 0));

                        // Add files
                        foreach (DicomDirectoryRecord file in series.LowerLevelDirectoryRecordCollection)
                        {
                            try
                            {
                                // Attempt to add file, exceptions are generated for missing DICOM files
                                newSeries.AddFileToSeries(directory + System.IO.Path.DirectorySeparatorChar + System.IO.Path.Combine(file.GetValues<string>(DicomTag.ReferencedFileID)));
                            }
                            catch (Exception) { }
                        }

                        // Inkrement Series
                        newStudy.AddSeries(newSeries);
                    }

                    // Add next study to the patient
                    newPatient.AddStudy(newStudy);
                }

                // Inkrement patient
                dicomStructure.AddPatient(newPatient);
            }

            // Return the data structure
            return dicomStructure;
        }

        /// <summary>
        /// Opens all DICOM files in a folder and sorts them hiercharchy by Patient-Study-Series.
        /// </summary>
        /// <param name="path">Folderpath to DICOM files.</param>
        /// <returns>DicomStructure with a list of DICOM files.</returns>
        public static DicomStructure ParseDicomFilesInFolder(string path)
        {
            DicomStructure dicomStructure = new DicomStructure();

            // get all files from the path, including sub-directories
            string[] dicomFiles = System.IO.Directory.GetFiles(path, "*", System.IO.SearchOption.AllDirectories);

            // go through every found file
            for (int i = 0; i < dicomFiles.Length; i++)
            {
                try
                {
                    // if the file is a supported file type, insert it to the DICOM structure
                    if (CheckFile(dicomFiles[i]))
                    {
                        DicomFile file = DicomFile.Open(dicomFiles[i], FileReadOption.Default);

                        if (file != null)
                        {
                            // get the UIDs from the file to be used as reference
                            string patientID = file.Dataset.GetValue<string>(DicomTag.PatientID, 0);
                            string studyUID = file.Dataset.GetValue<string>(DicomTag.StudyInstanceUID, 0);
                            string seriesUID = file.Dataset.GetValue<string>(DicomTag.SeriesInstanceUID, 0);
                            string filepath = file.File.Name;

                            // check if the Patient UID is missing; if so, insert the key to the master dictionary
                            if (!dicomStructure.patientIDs.Contains(patientID))
                            {
                                dicomStructure.AddPatient(new Patient(patientID));
                            }

                            // check if the study UID is missing; if so, insert the key to the Patient dictionary
                            if (!dicomStructure.GetPatient(patientID).studyIDs.Contains(studyUID))
                            {
                                dicomStructure.GetPatient(patientID).AddStudy(new Study(studyUID));
                            }

                            // check if the series UID is missing; if so, insert the key to the Study dictionary
                            if (!dicomStructure.GetPatient(patientID).GetStudy(studyUID).seriesIDs.Contains(seriesUID))
                            {
                                dicomStructure.GetPatient(patientID).GetStudy(studyUID).AddSeries(new Series(seriesUID));
                            }

                            // insert the file to the series dictionary
                            dicomStructure.GetPatient(patientID).GetStudy(studyUID).GetSeries(seriesUID).AddFileToSeries(filepath);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            return dicomStructure;
        }

        /// <summary>
        /// Extracts the image pixel data from the DICOM slice data.
        /// </summary>
        /// <param name="files">DICOM files to read.</param>
        /// <param name="isEnhanced">Is the image Enhanced Dicom Type.</param>
        /// <returns></returns>
        private static DicomImage<short> DecodeDicomImages(DicomFile[] files, bool isEnhanced)
        {
            // initialize a new list
            List<DicomFile> transcodedFiles = new List<DicomFile>(files.Length);

            // transcode DICOM files to an implicit VR little endian
            foreach (DicomFile file in files)
            {
                transcodedFiles.Add(file.Clone(DicomTransferSyntax.ImplicitVRLittleEndian));
            }

            // resolve the correct function to call
            if (!isEnhanced)
            {
                return LoadDicomImages(transcodedFiles);
            }
            else
            {
                return LoadEnhancedDicomImages(transcodedFiles);
            }
        }

        /// <summary>
        /// Loads all DICOM pixel infromation from all slices. For information for Pixel Data in DICOM:
        /// http://dicom.nema.org/dicom/2013/output/chtml/part03/sect_C.7.6.3.html#sect_C.7.6.3.1.4
        /// 
        /// Image Format for some DICOM files are not the same as for Enhanced DICOM files.
        /// </summary>
        /// <param name="files">DICOM data</param>
        /// <returns>Returns a data structure for DICOM images.</returns>
        private static DicomImage<short> LoadDicomImages(IReadOnlyList<FellowOakDicom.DicomFile> files)
        {
            // initialize an array to contain the 16bit Short values from pixels
            short[] pixels = null;

            // get orientation of the patient
            float orientation = DicomPatientOrientation(files);

            // get pixel and image dimensions
            Vector3 dimensions = DicomDimensions(files);
            System.Numerics.Matrix4x4 scalingTransform = System.Numerics.Matrix4x4.CreateScale(dimensions.Y, dimensions.X, dimensions.Z);

            // create the iteration values to be used for the data count
            int height = 0;
            int width = 0;
            double bitAllocationOffset = 0;
            double rescaleSlope = 1;
            int pixelIterator = 0;
            int fileCount = files.Count;

            // if the orientation is positive, start from the last file instead of the first one to preserve the orientation
            int i = orientation > 0 ? fileCount - 1 : 0;
            Func<int, bool> comparison;

            if (orientation > 0)
            {
                comparison = (int slice) => { return slice >= 0; };
            }
            else
            {
                comparison = (int slice) => { return slice < fileCount; };
            }

            // if the orientation is positive, the i value is redued instead of increased
            int step = orientation > 0 ? -1 : 1;

            // inialize a value to contain shortest possible pixel value
            short minPixelValue = 0;

            // check the first slice to initialize arrays
            bool isFirstFile = true;

            // iterate through all DICOM slices
            for (; comparison(i); i += step)
            {
                FellowOakDicom.DicomFile file = files[i];
                DicomPixelData pixelData = DicomPixelData.Create(file.Dataset, false);
                IPixelData sliceData = FellowOakDicom.Imaging.Render.PixelDataFactory.Create(pixelData, 0);
                height = pixelData.Height;
                width = pixelData.Width;

                // get the rescale parameters from the first slice file,
                // initialize array with the total amount of pixels, from all slices
                if (isFirstFile)
                {
                    // reset flag
                    isFirstFile = false;

                    // get the rescaling intercept
                    bitAllocationOffset = file.Dataset.Contains(DicomTag.RescaleIntercept) ? file.Dataset.GetSingleValue<double>(DicomTag.RescaleIntercept) : 0;

                    // get the rescaling slope
                    rescaleSlope = file.Dataset.Contains(DicomTag.RescaleSlope) ? file.Dataset.GetSingleValue<double>(DicomTag.RescaleSlope) : 1;

                    // initialize the pixel array
                    pixels = new short[checked(height * width * fileCount)];
                }

                // check Data Bit Allocation from current slice
                if (sliceData is GrayscalePixelDataS16)
                {
                    // get the data bit allocation
                    var data = ((GrayscalePixelDataS16)sliceData).Data;
                    int arrayItrerator = 0;

                    //check, if the array size is valid
                    if (data.Length != (long)width * height)
                    {
                        Console.WriteLine("DICOM slice dimensions do not match with DICOM data");

                        if (data.Length < (long)width * height || pixelIterator + (long)width * height > pixels.Length)
                        {
                            break;
                        }
                    }

                    // loop through the items
                    for (int j = 0; j < height; j++)
                    {
                        for (int k = 0; k < width; k++)
                        {
                            // check for the lowest possible pixel value
                            if (data[arrayItrerator] < minPixelValue)
                            {
                                minPixelValue = data[arrayItrerator];
                            }

                            // insert the pixel value
                            pixels[pixelIterator++] = data[arrayItrerator++];
                        }
                    }
                }
                else if (sliceData is GrayscalePixelDataU16)
                {
                    // get the data bit allocation
                    var data = ((GrayscalePixelDataU16)sliceData).Data;
                    int arrayItrerator = 0;

                    //check, if the array size is valid
                    if (data.Length != (long)width * height)
                    {
                        Console.WriteLine("DICOM slice dimensions do not match with DICOM data");

                        if (data.Length < (long)width * height || pixelIterator + (long)width * height > pixels.Length)
                        {
                            break;
                        }
                    }

                    // loop through the items
                    for (int j = 0; j < height; j++)
                    {
                        for (int k = 0; k < width; k++)
                        {
                            // check for the lowest possible pixel value
                            if (data[arrayItrerator] < minPixelValue)
                            {
                                minPixelValue = (short)data[arrayItrerator];
                            }

                            // insert the pixel value
                            pixels[pixelIterator++] = (short)data[arrayItrerator++];
                        }
                    }
                }
                else
                {
                    Console.WriteLine("DICOM image in an unsupported format");
                    break;
                }
            }

            // rescale the pixel bit allocation
            for (int j = 0; j < pixels.Length; j++)
            {
                pixels[j] = (short)((rescaleSlope * pixels[j]) + bitAllocationOffset);
            }

            // get metadata values
            string accessionNumber = files[0].Dataset.GetSingleValueOrDefault(DicomTag.AccessionNumber, "N/A");
            string name = files[0].Dataset.GetSingleValueOrDefault(DicomTag.PatientName, "N/A");
            string patientID = files[0].Dataset.GetSingleValueOrDefault(DicomTag.PatientID, "N/A");
            string bodyPartExamined = files[0].Dataset.GetSingleValueOrDefault(DicomTag.BodyPartExamined, "N/A");
            string laterality = files[0].Dataset.GetSingleValueOrDefault(DicomTag.Laterality, "N/A");
            string imageID = files[0].Dataset.GetSingleValueOrDefault(DicomTag.ImageID, "N/A");

            // create the dimension vector
            Vector3Int dicomDimensions = new Vector3Int(height, width, fileCount);

            // compile the image data and metadata
            DicomImage<short> dicomImage = new DicomImage<short>(
                pixels, dicomDimensions, dimensions, scalingTransform,
                accessionNumber, name, patientID, bodyPartExamined, laterality, imageID
            );

            // return the DICOM image data
            return dicomImage;
        }

        /// <summary>
        /// Loads all DICOM pixel infromation from all slices in an enhanced DICOM slice, containing multiple data frames.
        /// For information for Pixel Data in DICOM: http://dicom.nema.org/dicom/2013/output/chtml/part03/sect_C.7.6.3.html#sect_C.7.6.3.1.4
        /// 
        /// Image Format for some DICOM files are not the same as for Enhanced DICOM files.
        /// </summary>
        /// <param name="files">DICOM data</param>
        /// <returns></returns>
        private static DicomImage<short> LoadEnhancedDicomImages(IReadOnlyList<FellowOakDicom.DicomFile> files)
        {
            try
            {
                // initialize a value to contain the width of a single pixel from float (in mm)
                float singleDimension;

                // get slice thickness float value, try the shared functional groups sequence DICOM tag
                try
                {
                    singleDimension = files[0].Dataset.GetSequence(DicomTag.SharedFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PixelMeasuresSequence).Items[0].GetSingleValue<float>(DicomTag.SliceThickness);
                }
                catch
                {
                    // if the sequence is not found, read the slice thickness DICOM tag directly
                    singleDimension = files[0].Dataset.GetSingleValue<float>(DicomTag.SliceThickness);
                }

                // get orientation of the patient
                float orientation = EnhancedDicomPatientOrientation(files);

                // define count of pixels
                Vector3 dimensions = new Vector3(singleDimension, singleDimension, singleDimension);
                System.Numerics.Matrix4x4 scalingTransform = System.Numerics.Matrix4x4.CreateScale(dimensions.Y, dimensions.X, dimensions.Z);

                // declire array to contain the pixel data
                short[] pixels = null;

                // create the helper values for the iteration
                int height = 0;
                int width = 0;
                int pixelCount = 0;
                double bitAllocationOffset = 0;
                double rescaleSlope = 1;
                int arrayItrerator = 0;
                int fileCount = files.Count;
                int framesNumber = 0;

                // if the orientation is positive, start from the last file instead of the first one to preserve the orientation
                int i = orientation > 0 ? fileCount - 1 : 0;
                Func<int, bool> comparison;

                if (orientation > 0)
                {
                    comparison = (int slice) => { return slice >= 0; };
                }
                else
                {
                    if(fileCount == 1)
                    {
                        comparison = (int slice) => { return slice < fileCount; };
                    }
                    else
                    {
                        comparison = (int slice) => { return slice < fileCount; };
                    }
                }

                // if the orientation is positive, the i value is redued instead of increased
                int step = orientation > 0 ? -1 : 1;

                // inialize a value to contain shortest possible pixel value
                short minPixelValue = 0;

                // check the first slice to initialize arrays
                bool isFirstFile = true;

                // iterate through all DICOM slices
                for (; comparison(i); i += step)
                {
                    // read the DICKOM file
                    DicomFile file = files[i];

                    // get slice information
                    DicomPixelData pixelData = DicomPixelData.Create(file.Dataset, false);
                    framesNumber = files[i].Dataset.GetSingleValue<int>(DicomTag.NumberOfFrames);

                    // get the general information from the first slice
                    if (isFirstFile)
                    {
                        // update flag
                        isFirstFile = false;

                        // get the rescaling intercept from the first DICOM tag
                        try
                        {
                            bitAllocationOffset = file.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PixelValueTransformationSequence).Items[0].GetSingleValue<double>(DicomTag.RescaleIntercept);
                        }
                        catch
                        {
                            // if the first DICOM tag is not set, read the value from another DICOM tag
                            try
                            {
                                bitAllocationOffset = file.Dataset.GetSequence(DicomTag.SharedFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PixelValueTransformationSequence).Items[0].GetSingleValue<double>(DicomTag.RescaleIntercept);
                            }
                            catch
                            {
                                // if the DICOM tags are not set, last try to find value from another DICOM tag
                                bitAllocationOffset = file.Dataset.Contains(DicomTag.RescaleIntercept) ? file.Dataset.GetSingleValue<double>(DicomTag.RescaleIntercept) : 0;
                            }
                        }

                        // get the rescaling slope from the first DICOM tag
                        try
                        {
                            rescaleSlope = file.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PixelValueTransformationSequence).Items[0].GetSingleValue<double>(DicomTag.RescaleSlope);
                        }
                        catch
                        {
                            // if the first DICOM tag is not set, read the value from another DICOM tag
                            try
                            {
                                rescaleSlope = file.Dataset.GetSequence(DicomTag.SharedFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PixelValueTransformationSequence).Items[0].GetSingleValue<double>(DicomTag.RescaleSlope);
                            }
                            catch
                            {
                                // if the DICOM tags are not set, last try to find value from another DICOM tag
                                rescaleSlope = file.Dataset.Contains(DicomTag.RescaleSlope) ? file.Dataset.GetSingleValue<double>(DicomTag.RescaleSlope) : 1;
                            }
                        }

                        // get the image row value
                        height += file.Dataset.GetSingleValue<int>(DicomTag.Rows);

                        // get the image column value
                        width += file.Dataset.GetSingleValue<int>(DicomTag.Columns);

                        // get the pixel count
                        for (int j = 0; j < files.Count; j++)
                        {
                            pixelCount = checked(pixelCount + files[j].Dataset.GetValue<int>(DicomTag.NumberOfFrames, 0));
                        }

                        // initialize data array
                        pixels = new short[checked(height * width * pixelCount)];
                    }

                    // iterate through all data frames, starting from the last one
                    for (int j = framesNumber - 1; j >= 0; j--)
                    {
                        // get the pixel data as 16 bit integer
                        IPixelData sliceData = FellowOakDicom.Imaging.Render.PixelDataFactory.Create(pixelData, j);
                        height = file.Dataset.GetSingleValue<int>(DicomTag.Rows);
                        width = file.Dataset.GetSingleValue<int>(DicomTag.Columns);

                        // copy the pixel values, depending on the data type
                        if (sliceData is GrayscalePixelDataS16)
                        {
                            // get the data bit allocation
                            var data = ((GrayscalePixelDataS16)sliceData).Data;
                            int slicedDataItrerator = 0;

                            // loop through the items
                            for (int y = 0; y < height; y++)
                            {
                                for (int x = 0; x < width; x++)
                                {
                                    // check for the lowest possible pixel value
                                    if (data[slicedDataItrerator] < minPixelValue)
                                    {
                                        minPixelValue = data[slicedDataItrerator];
                                    }

                                    // insert the pixel value
                                    pixels[arrayItrerator++] = data[slicedDataItrerator++];
                                }
                            }
                        }
                        else if (sliceData is GrayscalePixelDataU16)
                        {
                            // get the data bit allocation
                            var data = ((GrayscalePixelDataU16)sliceData).Data;
                            int slicedDataItrerator = 0;

                            // loop through the items
                            for (int y = 0; y < height; y++)
                            {
                                for (int x = 0; x < width; x++)
                                {
                                    // check for the lowest possible pixel value
                                    if (data[slicedDataItrerator] < minPixelValue)
                                    {
                                        minPixelValue = (short)data[slicedDataItrerator];
                                    }

                                    // insert the pixel value
                                    pixels[arrayItrerator++] = (short)data[slicedDataItrerator++];
                                }
                            }
                        }
                        else
                        {
                            Console.WriteLine("DICOM image in an unsupported format");
                        }
                    }
                }

                // rescale the pixel bit allocation
                for (int j = 0; j < pixels.Length; j++)
                {
                    pixels[j] = (short)((rescaleSlope * pixels[j]) + bitAllocationOffset);
                }

                // create the dimension vector
                Vector3Int dicomDimensions = new Vector3Int((int)files[0].Dataset.GetSingleValue<float>(DicomTag.Rows), (int)files[0].Dataset.GetSingleValue<float>(DicomTag.Columns), pixelCount);

                // get metadata values
                string accessionNumber = files[0].Dataset.GetSingleValueOrDefault(DicomTag.AccessionNumber, "N/A");
                string name = files[0].Dataset.GetSingleValueOrDefault(DicomTag.PatientName, "N/A");
                string patientID = files[0].Dataset.GetSingleValueOrDefault(DicomTag.PatientID, "N/A");
                string bodyPartExamined = files[0].Dataset.GetSingleValueOrDefault(DicomTag.BodyPartExamined, "N/A");
                string laterality = files[0].Dataset.GetSingleValueOrDefault(DicomTag.Laterality, "N/A");
                string imageID = files[0].Dataset.GetSingleValueOrDefault(DicomTag.ImageID, "N/A");

                // compile the image data and metadata
                DicomImage<short> dicomImage = new DicomImage<short>(
                    pixels, dicomDimensions, dimensions, scalingTransform,
                    accessionNumber, name, patientID, bodyPartExamined, laterality, imageID
                );

                // return the DICOM image data
                return dicomImage;
            }
            catch (Exception m)
            {
                Console.WriteLine(m.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns a patient orientation from DICOM files. Adopted from
        /// https://www.itk.org/Wiki/Proposals:Orientation#Determining_Reader.27s_slice_stack_direction
        /// </summary>
        /// <param name="files">DICOM files</param>
        /// <returns>Patient orientation</returns>
        private static float DicomPatientOrientation(IReadOnlyList<FellowOakDicom.DicomFile> files)
        {
            // check if the file contains any files to be read
            if (files == null || files.Count == 0)
            {
                return 0;
            }

            // get the first file to determine the pixel spacing
            FellowOakDicom.DicomFile first = files[0];
            float[] pixelSpacing = first.Dataset.GetValues<float>(DicomTag.PixelSpacing);
            float rowSpacing = pixelSpacing[0];
            float columnSpacing = pixelSpacing[1];
            float imageSpacing = files.Count; // equals the amount of slices that contain a single image

            // get the image position and orientation
            float[] imagePosition = first.Dataset.GetValues<float>(DicomTag.ImagePositionPatient);
            float[] imageOrientation = first.Dataset.GetValues<float>(DicomTag.ImageOrientationPatient);

            // check the last file
            FellowOakDicom.DicomFile lastFile = files[files.Count - 1];

            // get the last files slice position
            float[] lastImagePosition = lastFile.Dataset.GetValues<float>(DicomTag.ImagePositionPatient);

            // compile the orientation transformation matrix
            System.Numerics.Matrix4x4 IOP_CT = new System.Numerics.Matrix4x4
            {
                // defines the X axis orientation
                M11 = -imageOrientation[3] * rowSpacing,
                M12 = -imageOrientation[0] * columnSpacing,
                M13 = -(imagePosition[0] - lastImagePosition[0]) / (1f - (float)imageSpacing),
                M14 = -imagePosition[0],

                // defines the Y axis orientation
                M21 = -imageOrientation[4] * rowSpacing,
                M22 = -imageOrientation[1] * columnSpacing,
                M23 = -(imagePosition[1] - lastImagePosition[1]) / (1f - (float)imageSpacing),
                M24 = -imagePosition[1],

                // defines the Z axis orientation
                M31 = imageOrientation[5] * rowSpacing,
                M32 = imageOrientation[2] * columnSpacing,
                M33 = (imagePosition[2] - lastImagePosition[2]) / (1f - (float)imageSpacing),
                M34 = imagePosition[2],

                M44 = 1
            };

            float[] pos1;

            // try to get the image position from per frame functional groups sequence
            try
            {
                pos1 = first.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlanePositionSequence).Items[0].GetValues<float>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                // try to get the image position from an another DICOM tag
                pos1 = first.Dataset.GetValues<float>(DicomTag.ImagePositionPatient);
            }

            float[] pos2;

            try
            {
                pos2 = lastFile.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlanePositionSequence).Items[0].GetValues<float>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                pos2 = lastFile.Dataset.GetValues<float>(DicomTag.ImagePositionPatient);
            }

            // compile the position vector based on the results
            System.Numerics.Vector3 positionVector = new System.Numerics.Vector3(pos1[0], pos1[1], pos1[2]);
            System.Numerics.Vector3 imageOrientationLast = new System.Numerics.Vector3(pos2[0], pos2[1], pos2[2]);
            System.Numerics.Vector3 d = System.Numerics.Vector3.Normalize(imageOrientationLast - positionVector);

            // try to get the image orientation from per frame functional groups sequence
            float[] yValues;
            try
            {
                yValues = first.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlaneOrientationSequence).Items[0].GetValues<float>(DicomTag.ImageOrientationPatient);
            }
            catch
            {
                // try to get the image orientation from the shared functional groups sequence
                try
                {
                    yValues = first.Dataset.GetSequence(DicomTag.SharedFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlaneOrientationSequence).Items[0].GetValues<float>(DicomTag.ImageOrientationPatient);
                }
                catch
                {
                    // if all else fails, try to get the first Image orientation DICOM tag
                    yValues = first.Dataset.GetValues<float>(DicomTag.ImageOrientationPatient);
                }
            }

            // determine the orientation vectors
            System.Numerics.Vector3 x = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(yValues[0], yValues[1], yValues[2]));
            System.Numerics.Vector3 y = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(yValues[3], yValues[4], yValues[5]));
            System.Numerics.Vector3 z = System.Numerics.Vector3.Normalize(Utilities.Cross(x, y));

            isDistorted = Math.Abs(System.Numerics.Vector3.Dot(z, d)) < 0.99f;

            // return the orientation calculated from transformation matrix's determinant
            return IOP_CT.GetDeterminant();
        }

        /// <summary>
        /// Returns a patient orientation from Enhanced DICOM files. Adopted from
        /// https://www.itk.org/Wiki/Proposals:Orientation#Determining_Reader.27s_slice_stack_direction
        /// </summary>
        /// <param name="files">DICOM files</param>
        /// <returns>Patient orientation</returns>
        private static float EnhancedDicomPatientOrientation(IReadOnlyList<FellowOakDicom.DicomFile> files)
        {
            // check if the file contains any files to be read
            if (files == null || files.Count == 0)
            {
                return 0;
            }

            // get the first file to determine the pixel spacing
            FellowOakDicom.DicomFile first = files[0];
            float[] pixelSpacing;

            // get the pixel spacing from the PixelMeasures sequence, contained in the SharedFunctionGroups sequence. 
            // If not found, get for the original DICOM tag
            try
            {
                pixelSpacing = first.Dataset.GetSequence(DicomTag.SharedFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PixelMeasuresSequence).Items[0].GetValues<float>(DicomTag.PixelSpacing);
            }
            catch
            {
                pixelSpacing = first.Dataset.GetValues<float>(DicomTag.PixelSpacing);
            }

            float rowSpacing = pixelSpacing[0];
            float columnSpacing = pixelSpacing[1];
            float imageSpacing = files.Count; // equals the amount of slices that contain a single image

            // get the image position from the PlanePosition sequence, contained in the PerFrameFunctionGroups sequence. 
            // If not found, get for the original DICOM tag
            float[] imagePositionArray;

            try
            {
                imagePositionArray = first.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlanePositionSequence).Items[0].GetValues<float>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                imagePositionArray = first.Dataset.GetValues<float>(DicomTag.ImagePositionPatient);
            }

            // get the image orientation from the PlaneOrientation sequence, contained in the PerFrameFunctionGroups sequence. 
            // If not found, get for the original DICOM tag
            float[] imageOrientationArray;

            try
            {
                imageOrientationArray = first.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlaneOrientationSequence).Items[0].GetValues<float>(DicomTag.ImageOrientationPatient);
            }
            catch
            {
                try
                {
                    imageOrientationArray = first.Dataset.GetSequence(DicomTag.SharedFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlaneOrientationSequence).Items[0].GetValues<float>(DicomTag.ImageOrientationPatient);
                }
                catch
                {
                    imageOrientationArray = first.Dataset.GetValues<float>(DicomTag.ImageOrientationPatient);
                }
            }

            // check the last file
            FellowOakDicom.DicomFile lastFile = files[files.Count - 1];

            // get the last files image position from the PlanePosition sequence, contained in the PerFrameFunctionGroups sequence. 
            // If not found, get for the original DICOM tag
            float[] lastImagePositionArray;

            try
            {
                lastImagePositionArray = lastFile.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlanePositionSequence).Items[0].GetValues<float>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                lastImagePositionArray = lastFile.Dataset.GetValues<float>(DicomTag.ImagePositionPatient);
            }

            // compile the orientation transformation matrix
            System.Numerics.Matrix4x4 IOP_CT = new System.Numerics.Matrix4x4
            {
                // defines the X axis orientation
                M11 = -imageOrientationArray[3] * rowSpacing,
                M12 = -imageOrientationArray[0] * columnSpacing,
                M13 = -(imagePositionArray[0] - lastImagePositionArray[0]) / (1f - (float)imageSpacing),
                M14 = -imagePositionArray[0],

                // defines the Y axis orientation
                M21 = -imageOrientationArray[4] * rowSpacing,
                M22 = -imageOrientationArray[1] * columnSpacing,
                M23 = -(imagePositionArray[1] - lastImagePositionArray[1]) / (1f - (float)imageSpacing),
                M24 = -imagePositionArray[1],

                // defines the Z axis orientation
                M31 = imageOrientationArray[5] * rowSpacing,
                M32 = imageOrientationArray[2] * columnSpacing,
                M33 = (imagePositionArray[2] - lastImagePositionArray[2]) / (1f - (float)imageSpacing),
                M34 = imagePositionArray[2],

                M44 = 1
            };

            // return the orientation calculated from transformation matrix's determinant
            return IOP_CT.GetDeterminant();
        }

        /// <summary>
        /// Loads the slice thickness, and column- and row dimensions from DICOM data.
        /// </summary>
        /// <param name="files">DICOM files</param>
        /// <returns>Dimensions vector</returns>
        private static System.Numerics.Vector3 DicomDimensions(IReadOnlyList<FellowOakDicom.DicomFile> files)
        {
            if ((files == null) || (files.Count <= 1))
            {
                return System.Numerics.Vector3.One;
            }
            FellowOakDicom.DicomFile first = files[0];
            float[] pixelSpacing;

            // try to get the pixel spacing from the shared functional groups sequence
            try
            {
                pixelSpacing = first.Dataset.GetSequence(DicomTag.SharedFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PixelMeasuresSequence).Items[0].GetValues<float>(DicomTag.PixelSpacing);
            }
            catch
            {
                // try to get the value from another DICOM tag
                pixelSpacing = first.Dataset.GetValues<float>(DicomTag.PixelSpacing);
            }

            float rowSpacing = pixelSpacing[0];
            float columnSpacing = pixelSpacing[1];
            float imageSpacing = files.Count; // equals the amount of slices that contain a single image


            // get the image position and orientation, try first per frame sequence functional groups
            float[] imagePositionArray;
            try
            {
                imagePositionArray = first.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlanePositionSequence).Items[0].GetValues<float>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                // if the tag is not present, try to get the value from another DICOM tag
                imagePositionArray = first.Dataset.GetValues<float>(DicomTag.ImagePositionPatient);
            }


            //get the two z-coordinates of the slice positions 

            // get the last file slice position, try first the per frame functional groups sequence
            FellowOakDicom.DicomFile lastFile = files[files.Count - 1];
            float[] lastImagePositionArray;

            try
            {
                lastImagePositionArray = lastFile.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlanePositionSequence).Items[0].GetValues<float>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                // if the tag is not present, try to get the value from another DICOM tag
                lastImagePositionArray = lastFile.Dataset.GetValues<float>(DicomTag.ImagePositionPatient);
            }

            float zThickness = Mathf.Pow(lastImagePositionArray[0] - imagePositionArray[0], 2)
                    + Mathf.Pow(lastImagePositionArray[1] - imagePositionArray[1], 2)
                    + Mathf.Pow(lastImagePositionArray[2] - imagePositionArray[2], 2);
            zThickness = Mathf.Sqrt(zThickness) / (imageSpacing - 1);

            System.Numerics.Vector3 dimensions = new System.Numerics.Vector3(rowSpacing, columnSpacing, zThickness);

            return dimensions;
        }


        /// <summary>
        /// Sorts the DICOM slices based on offset. Removes non-uniform slices. Based on functions described on:
        /// https://web.archive.org/web/20130303224533/http://www.agfa.com/healthcare/uploads/resources/c-wp-Identifying-the-first-DICOM-slice_9221079.3338001092.pdf
        /// </summary>
        /// <param name="series">DICOM series</param>
        /// <returns>Sorted DicomFile list</returns>
        public static System.Collections.Generic.List<FellowOakDicom.DicomFile> SortSlices(Series series, bool removeFirst = false)
        {
            int sliceCount = series.files.Count;

            // create a dictionary containing the slice offsets and image files
            SortedDictionary<float, FellowOakDicom.DicomFile> dicomSlices = new SortedDictionary<float, FellowOakDicom.DicomFile>();

            // iterate through files in the patient list
            for (int i = 0; i < sliceCount; i++)
            {
                // insert the files to the dictionary, calculate the Z-axis slice; of two slices at one position, the later file is kept
                dicomSlices[GetSliceOffset(series.files[i])] = series.files[i];
            }

            // sort the series to the sorted dictionary value
            series.files = Enumerable.ToList(dicomSlices.Values);

            // remove non-uniform slices from the sorted slice collection
            RemoveNonuniformSlices(series);

            // remove first file, if so preferred
            if (removeFirst && !series.firstFileRemoved && series.files.Count > 1)
            {
                int lastInstanceNumber = Int32.MaxValue;
                FellowOakDicom.DicomFile firstFileFromSeries = null;

                // find the first file Dicom tag number
                foreach (FellowOakDicom.DicomFile file in series.files)
                {
                    int instanceNumber;

                    try
                    {
                        instanceNumber = file.Dataset.GetSingleValue<int>(DicomTag.InstanceNumber);
                    }
                    catch (System.Exception e)
                    {
                        System.Console.WriteLine("Could not get instance number: " + e.Message);
                        continue;
                    }

                    // if the file's instance number is lower than earlier stored instance numeber, store the file and instance number
                    if (instanceNumber < lastInstanceNumber)
                    {
                        lastInstanceNumber = instanceNumber;
                        firstFileFromSeries = file;

                        // if the first instance is obtained, finish the loop
                        if (instanceNumber == 1)
                        {
                            break;
                        }
                    }
                }

                // check, if we got a file
                if (firstFileFromSeries != null)
                {
                    series.files.Remove(firstFileFromSeries);
                    series.firstFileRemoved = true;
                }
            }

            // return the series files
            return series.files;
        }

        /// <summary>
        /// Calculates the slice offset. Obtains the files slice location from DICOM image oritentations and DICOM image positions
        /// </summary>
        /// <param name="file">DICOM file</param>
        /// <returns>Calculated slice offset</returns>
        private static float GetSliceOffset(FellowOakDicom.DicomFile file)
        {
            // read values from DICOM file's DICOM IMAGE ORIENTATION
            float[] imageOrientationArray;

            // try first per frame functional groups sequence
            try
            {
                imageOrientationArray = file.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlaneOrientationSequence).Items[0].GetValues<float>(DicomTag.ImageOrientationPatient);
            }
            catch
            {
                try
                {
                    // try shared functional groups sequence
                    imageOrientationArray = file.Dataset.GetSequence(DicomTag.SharedFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlaneOrientationSequence).Items[0].GetValues<float>(DicomTag.ImageOrientationPatient);
                }
                catch
                {
                    // if all else fails, try last to get the DICOM tag values
                    imageOrientationArray = file.Dataset.GetValues<float>(DicomTag.ImageOrientationPatient);
                }
            }

            // create vectors based on the obtained files
            System.Numerics.Vector3 imageOrientationVector1 = new System.Numerics.Vector3(imageOrientationArray[0], imageOrientationArray[1], imageOrientationArray[2]);
            System.Numerics.Vector3 imageOrientationVector2 = new System.Numerics.Vector3(imageOrientationArray[3], imageOrientationArray[4], imageOrientationArray[5]);

            // create z-axis normal orientation vector based on the 2 orientation vectors (cross product)
            System.Numerics.Vector3 zAxisNormal = System.Numerics.Vector3.Normalize(Utilities.Cross(imageOrientationVector1, imageOrientationVector2));

            // read values from DICOM file's Image Position
            float[] imagePositionArray;

            // then per frame functional groups sequence from Plane Position
            try
            {
                imagePositionArray = file.Dataset.GetSequence(DicomTag.PerFrameFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PlanePositionSequence).Items[0].GetValues<float>(DicomTag.ImagePositionPatient);
            }
            catch
            {
                // if the tag is not present, try to get the value from another DICOM tag
                imagePositionArray = file.Dataset.GetValues<float>(DicomTag.ImagePositionPatient);
            }

            // create image position vector
            System.Numerics.Vector3 imagePositionVector = new System.Numerics.Vector3(imagePositionArray[0], imagePositionArray[1], imagePositionArray[2]);

            // calculate the Z-axis slice by calculating the dot (scalar) product of image orientation normals and image orientation vectors
            return System.Numerics.Vector3.Dot(zAxisNormal, imagePositionVector);
        }

        /// <summary>
        /// Removes the non-uniform slices from DICOM data, matching by amount of slices, pixel spacing, columns and rows. Based on information on:
        /// 
        /// http://dicom.nema.org/Medical/dicom/current/output/chtml/part03/sect_C.7.6.16.2.13.html
        /// http://dicom.nema.org/Medical/dicom/current/output/chtml/part03/PS3.3.html#C.7.6.1.1.1
        /// </summary>
        /// <param name="series">DICOM series to check</param>
        private static void RemoveNonuniformSlices(Series series)
        {
            // declare dictionary with key "pixelSpacing", value "count"
            Dictionary<float[], int> pixelSpacingCount = new Dictionary<float[], int>(new ArrayUtility.FloatArrayComparer());

            // declare a dictionary with key "row number", value "count"
            Dictionary<int, int> rowCount = new Dictionary<int, int>();

            // declare a dictionary with key "column number", value "count"
            Dictionary<int, int> colCount = new Dictionary<int, int>();

            // go through all images in the series
            foreach (FellowOakDicom.DicomFile file in series.files)
            {
                // get the pixel spacing from the shared functional groups sequence
                float[] pixelSpacing;
                try
                {
                    pixelSpacing = file.Dataset.GetSequence(DicomTag.SharedFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PixelMeasuresSequence).Items[0].GetValues<float>(DicomTag.PixelSpacing);
                }
                catch
                {
                    // if the sequence fails, get the value from the DICOM tag
                    pixelSpacing = file.Dataset.GetValues<float>(DicomTag.PixelSpacing);
                }

                // if the pixel spacing is already in the dictionary, increment its value, otherwise add it to the dictionary
                if (pixelSpacingCount.ContainsKey(pixelSpacing))
                {
                    pixelSpacingCount[pixelSpacing] += 1;
                }
                else
                {
                    pixelSpacingCount.Add(pixelSpacing, 1);
                }

                // get the rows from the file
                int rows = file.Dataset.GetSingleValue<int>(DicomTag.Rows);

                // if the row count is already in the dictionary, increment its value, otherwise add it to the dictionary
                if (rowCount.ContainsKey(rows))
                {
                    rowCount[rows] += 1;
                }
                else
                {
                    rowCount.Add(rows, 1);
                }

                // get the columns from the file
                int cols = file.Dataset.GetSingleValue<int>(DicomTag.Columns);

                // if the column count is already in the dictionary, increment its value, otherwise add it to the dictionary
                if (colCount.ContainsKey(cols))
                {
                    colCount[cols] += 1;
                }
                else
                {
                    colCount.Add(cols, 1);
                }
            }

            // if the series contains more than 1 pixel spacing, delete the deviating files
            if (pixelSpacingCount.Count > 1)
            {
                // find most frequent pixel spacing pixel spacing
                float[] maxChangeElement = pixelSpacingCount.First().Key;
                int maxChange = pixelSpacingCount.First().Value;

                foreach (KeyValuePair<float[], int> pixelSpacing in pixelSpacingCount.Skip(1))
                {
                    if (pixelSpacing.Value > maxChange)
                    {
                        maxChangeElement = pixelSpacing.Key;
                        maxChange = pixelSpacing.Value;
                    }
                }

                // remove all files from series that do not contain most frequent pixel spacing value
                for (int i = 0; i < series.files.Count;)
                {
                    float[] ps;

                    // try to get the pixel spacing from the shared functional groups sequence
                    try
                    {
                        ps = series.files[i].Dataset.GetSequence(DicomTag.SharedFunctionalGroupsSequence).Items[0].GetSequence(DicomTag.PixelMeasuresSequence).Items[0].GetValues<float>(DicomTag.PixelSpacing);
                    }
                    catch
                    {
                        // if the sequence fails, get the value from the DICOM tag
                        ps = series.files[i].Dataset.GetValues<float>(DicomTag.PixelSpacing);
                    }

                    // if the pixel spacing values do not match
                    if (!ps.SequenceEqual(maxChangeElement))
                    {
                        Console.WriteLine("Slice removed due to deviating PixelSpacing value");
                        series.files.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
            }

            // if the series contains more than 1 row count, delete the deviating files
            if (rowCount.Count > 1)
            {
                // find most frequent row value
                int maxChangeElement = rowCount.First().Key;
                int maxChange = rowCount.First().Value;

                foreach (KeyValuePair<int, int> row in rowCount.Skip(1))
                {
                    if (row.Value > maxChange)
                    {
                        maxChangeElement = row.Key;
                        maxChange = row.Value;
                    }
                }

                // remove all files from series that do not contain most frequent row value
                for (int i = 0; i < series.files.Count;)
                {
                    // if the row value do not match
                    if (series.files[i].Dataset.GetSingleValue<int>(DicomTag.Rows) != maxChangeElement)
                    {
                        Console.WriteLine("Slice removed due to deviating row count");
                        series.files.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
            }

            // if the series contains more than 1 column count, delete the deviating files
            if (colCount.Count > 1)
            {
                // find most frequent column value
                int maxChangeElement = colCount.First().Key;
                int maxChange = colCount.First().Value;

                foreach (KeyValuePair<int, int> row in colCount.Skip(1))
                {
                    if (row.Value > maxChange)
                    {
                        maxChangeElement = row.Key;
                        maxChange = row.Value;
                    }
                }

                // remove all files from series that do not contain most frequent column value
                for (int i = 0; i < series.files.Count;)
                {
                    // if the columns value do not match
                    if (series.files[i].Dataset.GetSingleValue<int>(DicomTag.Columns) != maxChangeElement)
                    {
                        Console.WriteLine("Slice removed due to deviating column count");
                        series.files.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
            }
        }
    }
}
