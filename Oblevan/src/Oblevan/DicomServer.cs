using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dicom;
using Dicom.Log;
using Dicom.Network;
using UnityEngine;
using System.IO;

namespace Oblevan
{
    /// <summary>
    /// Runs a DICOM server which can act as an SCP (Service Class Provider).
    /// This receives CStore messages which are DICOM (image) files sent by other systems.
    /// When an association is released by the sender, DICOM receiving has finished and
    /// the received image files are saved in a folder and more processing can be initiated.
    /// </summary>
    public class DicomServer : MonoBehaviour
    {
        public static DicomRequestProcessedCallback callback;

        private static bool stop = false;
        private static bool dicomReceivingSuccessful = true;
        private static string storagePath;

        private void Start()
        {
            // Start must run before the first association is received, otherwise storagePath is
            // null when files are stored and when the callback reports the folder.
            storagePath = Path.Combine(PathUtility.GetLocalWorkingDirectoryRoot(), "RECEIVED_DICOM");
        }

        private void OnDestroy()
        {
            stop = true;
        }

        public delegate void DicomRequestProcessedCallback(bool success, string pathToDicomFolder);

        public Thread RunDicomServer(DicomRequestProcessedCallback processedCallback)
        {
            callback = processedCallback;
            // Touching the default dictionary loads it here on the calling thread, before the
            // first association needs it on the server thread.
            _ = DicomDictionary.Default;

            Thread serverThread = new Thread(() =>
             {
                 StartDicomServer(Settings.InboundPort);
             })
            { IsBackground = true };
            serverThread.Start();

            return serverThread;
        }

        private void StartDicomServer(int port)
        {
            Debug.Log("Started DICOM Server on port: " + port);
            using (var server = Dicom.Network.DicomServer.Create<CStoreSCP>(port))
            {
                try
                {
                    // The listener lives only inside this using block, so the loop keeps it open.
                    // It polls the stop flag every 3 seconds, so shutdown can lag OnDestroy by up
                    // to that long.
                    while (!stop)
                    {
                        Thread.Sleep(3000);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("Error running DICOM server: " + ex);
                }
            }
        }

        /// <summary>
        /// This class receives CStore messages.
        /// When an association is released it reports the result of the receiving.
        /// </summary>
        class CStoreSCP : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider
        {

            private static readonly DicomTransferSyntax[] AcceptedTransferSyntaxes = new DicomTransferSyntax[]
    {
        DicomTransferSyntax.ExplicitVRLittleEndian,
        DicomTransferSyntax.ExplicitVRBigEndian,
        DicomTransferSyntax.ImplicitVRLittleEndian
    };

            private static readonly DicomTransferSyntax[] AcceptedImageTransferSyntaxes = new DicomTransferSyntax[]
            {
        // Lossless
        DicomTransferSyntax.JPEGLSLossless,
        DicomTransferSyntax.JPEG2000Lossless,
        DicomTransferSyntax.JPEGProcess14SV1, // (most common for Lossless)
        DicomTransferSyntax.JPEGProcess14,        // JPEG Lossless (Non-Hierarchical)
        DicomTransferSyntax.RLELossless,

        // Lossy
        DicomTransferSyntax.JPEGLSNearLossless,    // (JPEG-LS Near-Lossless)
        DicomTransferSyntax.JPEG2000Lossy, // (JPEG 2000 Lossy)
        DicomTransferSyntax.JPEGProcess1,          // (JPEG Baseline Lossy)
        DicomTransferSyntax.JPEGProcess2_4,        // (JPEG Extended Lossy)

        // Uncompressed
        DicomTransferSyntax.ExplicitVRLittleEndian,
        DicomTransferSyntax.ExplicitVRBigEndian,
        DicomTransferSyntax.ImplicitVRLittleEndian // (Legacy / Uncompressed)

            };

            public CStoreSCP(INetworkStream stream, Encoding fallbackEncoding, Dicom.Log.Logger log)
                : base(stream, fallbackEncoding, log)
            { }

            /// <summary>
            /// Invoked when an establish connection request is received.
            /// Checks the association and if the transfer syntax is supported.
            /// </summary>
            public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
            {
                Debug.Log("Request received with the following AE: " + association.CalledAE);
                // The called AE title is compared exactly and case-sensitively; a mismatch rejects
                // the whole association permanently.
                if (association.CalledAE != Settings.InboundLocalAE)
                {
                    return SendAssociationRejectAsync(
                        DicomRejectResult.Permanent,
                        DicomRejectSource.ServiceUser,
                        DicomRejectReason.CalledAENotRecognized);
                }

                // Presentation contexts that are neither verification nor a storage class are left
                // unaccepted, so the sender sees them rejected while the rest of the association
                // goes ahead.
                foreach (var pc in association.PresentationContexts)
                {
                    if (pc.AbstractSyntax == DicomUID.Verification)
                    {
                        pc.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
                    }
                    else if (pc.AbstractSyntax.StorageCategory != DicomStorageCategory.None)
                    {
                        pc.AcceptTransferSyntaxes(AcceptedImageTransferSyntaxes);
                    }
                }
                // The flag is static and shared by every association, so it is reset here at the
                // start of each one. An abort or store exception during any open association
                // clears it for all of them.
                dicomReceivingSuccessful = true;
                return SendAssociationAcceptAsync(association);
            }

            /// <summary>
            /// Invoked when a release request is received.
            /// Uses a callback to inform that DICOM receiving is done.
            /// </summary>
            public Task OnReceiveAssociationReleaseRequestAsync()
            {
                Debug.Log("Release request with the path: " + storagePath);
                // The callback runs on the network service thread, not on Unity's main thread, and
                // it must have been set by RunDicomServer before any release arrives, otherwise
                // this throws.
                callback(dicomReceivingSuccessful, storagePath);
                return SendAssociationReleaseResponseAsync();
            }

            /// <summary>
            /// When a request is aborted, marks the DICOM receiving as failed.
            /// </summary>
            public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
            {
                dicomReceivingSuccessful = false;
                Debug.Log("OnReceiveAbort");
            }

            /// <summary>
            /// Invoked when a connection is closed with the DICOM server.
            /// </summary>
            public void OnConnectionClosed(Exception exception)
            {
                Debug.Log("OnConnectionClosed");
            }

            /// <summary>
            /// Invoked when a Cstore request is received.
            /// Stores the received DICOM file in a folder. 
            /// </summary>
            public DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request)
            {
                var uid = request.SOPInstanceUID.UID;

                if (!Directory.Exists(storagePath)) Directory.CreateDirectory(storagePath);
                // A second instance with the same UID overwrites the earlier file.
                string outputFile = Path.Combine(storagePath, uid) + ".dcm";

                // The file name comes from the sender's SOP Instance UID, so the combined path is
                // checked against the storage root before writing anything.
                if (!IsInStorageFolder(outputFile))
                {
                    Debug.LogError($"Error saving file {outputFile}: path is outside the storage folder");
                    return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }

                try
                {
                    request.File.Save(outputFile);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Error saving file {outputFile}: {ex}");
                    // A failed save is reported to the sender as a processing failure and clears
                    // dicomReceivingSuccessful, so the release callback reports failure.
                    dicomReceivingSuccessful = false;
                    return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }

                return new DicomCStoreResponse(request, DicomStatus.Success);
            }

            /// <summary>
            /// Checks that the given file path lies directly in the storage folder.
            /// </summary>
            private static bool IsInStorageFolder(string path)
            {
                try
                {
                    // Trailing separators are trimmed on both sides so that a root given as
                    // "C:\data\RECEIVED_DICOM\" still matches the directory name of a file inside
                    // it.
                    string root = Path.GetFullPath(storagePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                    // Only a file sitting directly in the storage root passes; a subfolder counts
                    // as outside. The comparison is ordinal, so on a case-insensitive file system
                    // a root that differs only in letter case is rejected.
                    return dir != null && string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.Ordinal);
                }
                catch (Exception)
                {
                    // Any failure to resolve the path, such as invalid characters, is treated as
                    // being outside the folder, and the store is refused.
                    return false;
                }
            }

            /// <summary>
            /// Invoked when a request exception is thrown.
            /// </summary>
            public void OnCStoreRequestException(string tempFileName, Exception e)
            {
                Debug.Log("Exception during CStore, DICOM receiving failed.");
                dicomReceivingSuccessful = false;
            }

            /// <summary>
            /// Invoked when a echo request is received.
            /// </summary>
            public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request)
            {
                return new DicomCEchoResponse(request, DicomStatus.Success);
            }

            /// <summary>
            /// Clears the DICOM images storage folder.
            /// </summary>
            private void ClearStorageFolder()
            {
                if (!Directory.Exists(storagePath)) {
                    Directory.CreateDirectory(storagePath);
                    return;
                }
                DirectoryInfo di = new DirectoryInfo(storagePath);
                // Only the contents are deleted; the root folder itself is kept.
                foreach (FileInfo file in di.GetFiles())
                    file.Delete();
                foreach (DirectoryInfo subDirectory in di.GetDirectories())
                    subDirectory.Delete(true);
            }
        }
    }
}
