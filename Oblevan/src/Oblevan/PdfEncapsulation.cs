/*
 * Wraps a PDF report in a DICOM Encapsulated PDF Storage file tied to the study of a source image,
 * and sends such a file to a remote DICOM node with a C-STORE request. Encapsulate reads the PDF
 * bytes, builds a new dataset that copies study-level tags from the image's dataset, generates
 * fresh instance and series UIDs, and saves the result. Send runs the transfer on a background
 * thread and reports the outcome through a callback, which is invoked on that thread.
 */
using Dicom;
using Dicom.Network;
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Threading;
using UnityEngine;

namespace Oblevan
{
    public class PdfEncapsulation
    {
        public delegate void PDFSendCallback(bool success, string message);

        public static void Encapsulate(string pdfPath, string destinationPath, MedicalImage<short> image)
        {
            // The PDF is read before the dataset check, so an unreadable path throws even when the
            // source image has no dataset.
            byte[] data = ReadBytesFromFile(pdfPath);

            DicomDataset originalDs = image.metadata.dicomDataset;
            // With no source dataset, an error is logged and no file is written.
            if (originalDs == null)
            {
                Debug.LogError("Could not get image data for PDF encapsulation");
                return;
            }

            // The first UID becomes the SOPInstanceUID and the second the SeriesInstanceUID, so
            // the report gets a new series within the original study.
            string uidSeriesInstance = GuidToUidStringUsingStringAndParse(Guid.NewGuid());
            string uidStudyInstance = GuidToUidStringUsingStringAndParse(Guid.NewGuid());
            Debug.Log($"Generated SOP: {uidSeriesInstance}");
            Debug.Log($"Generated SERIES: {uidStudyInstance}");

            DicomDataset dataset = new DicomDataset();

            // Any tag missing from the source dataset is filled with the literal "N/A".
            dataset.Add(DicomTag.SpecificCharacterSet, originalDs.Get(DicomTag.SpecificCharacterSet, "N/A"));
            dataset.Add(DicomTag.InstanceCreationDate, DateTime.Now);
            dataset.Add(DicomTag.InstanceCreationTime, DateTime.Now);
            dataset.Add(DicomTag.SOPClassUID, DicomUID.EncapsulatedPDFStorage);
            dataset.Add(DicomTag.SOPInstanceUID, uidSeriesInstance);
            dataset.Add(DicomTag.StudyDate, originalDs.Get(DicomTag.StudyDate, "N/A"));
            dataset.Add(DicomTag.ContentDate, DateTime.Now);
            dataset.Add(DicomTag.AcquisitionDateTime, DateTime.Now);
            dataset.Add(DicomTag.StudyTime, originalDs.Get(DicomTag.StudyTime, "N/A"));
            dataset.Add(DicomTag.ContentTime, DateTime.Now);
            dataset.Add(DicomTag.AccessionNumber, image.metadata.accessionNumber);
            dataset.Add(DicomTag.Modality, "DOC");
            dataset.Add(DicomTag.ConversionType, "WSD");
            dataset.Add(DicomTag.ImageLaterality, image.metadata.laterality);

            dataset.Add(DicomTag.Manufacturer, "Oblevan");
            dataset.Add(DicomTag.ManufacturerModelName, ProductManager.productName.ToString());
            dataset.Add(DicomTag.ReferringPhysicianName, "");
            dataset.Add(DicomTag.PatientID, image.metadata.patientID);
            dataset.Add(DicomTag.StudyInstanceUID, originalDs.Get(DicomTag.StudyInstanceUID, "N/A"));
            dataset.Add(DicomTag.StudyDescription, originalDs.Get(DicomTag.StudyDescription, "N/A"));
            dataset.Add(DicomTag.SeriesInstanceUID, uidStudyInstance);
            dataset.Add(DicomTag.SeriesDescription, "Oblevan Analysis Report");
            dataset.Add(DicomTag.PerformingPhysicianName, "");
            dataset.Add(DicomTag.SeriesDate, DateTime.Now);
            dataset.Add(DicomTag.SeriesTime, DateTime.Now);
            dataset.Add(DicomTag.StudyID, originalDs.Get(DicomTag.StudyID, "N/A"));
            dataset.Add(DicomTag.InstanceNumber, 1);
            dataset.Add(DicomTag.BurnedInAnnotation, "YES");
            dataset.Add(DicomTag.DocumentTitle, "Oblevan Analysis Report");
            dataset.Add(DicomTag.VerificationFlag, "UNVERIFIED");
            dataset.Add(DicomTag.MIMETypeOfEncapsulatedDocument, "application/pdf");
            // The whole PDF is embedded as the document's bytes.
            dataset.Add(DicomTag.EncapsulatedDocument, data);

            DicomFile dicomFile = new DicomFile(dataset);
            dicomFile.Save(destinationPath, null);
        }

        public static Thread Send(string pathToEncapsulatedPdf, string ip, int port, string callerAE, string calledAE, PDFSendCallback callback)
        {
            // A background thread does not keep the process alive on exit. The caller receives the
            // started thread and can join it.
            var thread = new Thread(() => StartSend(pathToEncapsulatedPdf, ip, port, callerAE, calledAE, callback)) { IsBackground = true };
            thread.Start();
            return thread;
        }

        private static void StartSend(string pathToEncapsulatedPdf, string ip, int port, string callerAE, string calledAE, PDFSendCallback callback)
        {
            try
            {
                DicomClient client = new DicomClient();

                client.NegotiateAsyncOps(0, 0);

                // Create C-STORE request
                client.AddRequest(new DicomCStoreRequest(pathToEncapsulatedPdf));

                // Send (blocking)
                client.Send(ip, port, false, callerAE, calledAE, 5000);

                // This callback, like the failure one, runs on the worker thread rather than
                // Unity's main thread.
                callback(true, "");
            }
            catch (Exception ex)
            {
                // Every exception, including connection and association failures, becomes success
                // = false with the full exception text as the message.
                callback(false, ex.ToString());
            }
        }

        private static byte[] ReadBytesFromFile(string fileName)
        {
            FileStream stream = File.OpenRead(fileName);
            try
            {
                // The buffer is sized to the whole file and filled by a single Read call.
                // Convert.ToInt32 throws OverflowException for files larger than int.MaxValue
                // bytes.
                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, Convert.ToInt32(stream.Length));
                stream.Close();
                return buffer;
            }
            finally
            {
                stream.Close();
            }
        }

        private static string GuidToUidStringUsingStringAndParse(Guid value)
        {
            // The "N" format gives 32 hex digits without dashes. The leading "0" keeps a GUID
            // whose first hex digit is 8 or above from being parsed as a negative number.
            var big_int = BigInteger.Parse(string.Format("0{0:N}", value), NumberStyles.HexNumber);
            // 2.25 is the DICOM UID root for UIDs derived from UUIDs; the decimal form of the
            // 128-bit value follows it.
            return string.Format(CultureInfo.InvariantCulture, "2.25.{0}", big_int);
        }
    }
}
