using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Dicom;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>The DICOM network jobs against Debian's dcmtk: the report sent to storescp, echoscu and storescu against the receiver.</summary>
    public class DicomNetworkTests
    {
        /// <summary>dcmtk's connection, association and message timeouts, so that a hanging peer fails the test.</summary>
        const string Timeouts = "-to 30 -ta 30 -td 30";

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void WaitForListener(int port)
        {
            for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(100))
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (clock.ElapsedMilliseconds < 30000) { }
        }

        static void Call(object target, string method) => target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, null);

        static (bool success, string message) Send(string path, int port)
        {
            (bool, string) result = (false, "no callback");
            Assert.True(PdfEncapsulation.Send(path, "127.0.0.1", port, "OBLEVAN", "PACS", (success, message) => result = (success, message)).Join(30000));
            return result;
        }

        [Fact]
        public void ReportReachesStorescpAsEncapsulatedPdfAndSendFailsWithTheReceiverDown()
        {
            string folder = DicomSeries.NewFolder(), received = Path.Combine(folder, "received");
            string pdf = Path.Combine(folder, "report.pdf"), dcm = Path.Combine(folder, "Oblevan Analysis Report.dcm");
            Directory.CreateDirectory(received);
            File.WriteAllText(pdf, "%PDF-1.4 the report\n%%EOF\n");
            DicomDataset source = DicomSeries.Slice(0).Add(DicomTag.StudyID, "S7");
            var image = new MedicalImage<short>(new short[1], new Vector3Int(1, 1, 1), Vector3.one, Matrix4x4.identity, "A1", "Doe^Jane", "P1", "ANKLE", "L", "1", false, source);
            PdfEncapsulation.Encapsulate(pdf, dcm, image);

            int port = FreePort();
            var storescp = Process.Start(new ProcessStartInfo("storescp", $"-od {received} -aet PACS {port}") { UseShellExecute = false });
            try
            {
                WaitForListener(port);
                Assert.Equal((true, ""), Send(dcm, port));
            }
            finally
            {
                storescp.Kill();
                storescp.WaitForExit();
            }

            DicomDataset stored = DicomFile.Open(Directory.GetFiles(received).Single()).Dataset;
            Assert.Equal(DicomUID.EncapsulatedPDFStorage.UID, stored.Get<string>(DicomTag.SOPClassUID));
            Assert.Equal(new[] { "1.2.3", "S7", "N/A", "P1" }, new[] { DicomTag.StudyInstanceUID, DicomTag.StudyID, DicomTag.StudyDescription, DicomTag.PatientID }.Select(t => stored.Get<string>(t)));
            Assert.Equal(File.ReadAllBytes(pdf), stored.Get<byte[]>(DicomTag.EncapsulatedDocument));

            Assert.False(Send(dcm, port).success);
        }

        [Fact]
        public void ReceiverRejectsOtherCalledAEsAnswersEchoAndStoresASeries()
        {
            int port = FreePort();
            var settings = new Settings();
            settings.ChangeSetting("InPort", "Networking", port.ToString());
            settings.ChangeSetting("InLocalAE", "Networking", "OBLEVAN");
            new Settings();
            Call(new PathUtility(), "Awake");
            string storage = Path.Combine(PathUtility.GetLocalWorkingDirectoryRoot(), "RECEIVED_DICOM");
            if (Directory.Exists(storage)) Directory.Delete(storage, true);
            string series = DicomSeries.WriteSeries(3);

            var server = new DicomServer();
            // The stop flag is the process's: the program scenes of earlier tests set it when they were destroyed.
            typeof(DicomServer).GetField("stop", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            Call(server, "Start");
            (bool success, string folder) released = (false, null);
            server.RunDicomServer((success, folder) => released = (success, folder));
            try
            {
                WaitForListener(port);
                Assert.Contains("Called AE Title Not Recognized", DicomSeries.Run("echoscu", $"{Timeouts} -aec oblevan 127.0.0.1 {port}").output);
                Assert.Equal(0, DicomSeries.Run("echoscu", $"{Timeouts} -aec OBLEVAN 127.0.0.1 {port}").exitCode);
                var (exitCode, output) = DicomSeries.Run("storescu", $"{Timeouts} -aec OBLEVAN +sd 127.0.0.1 {port} {series}");
                Assert.True(exitCode == 0, output);
            }
            finally
            {
                Call(server, "OnDestroy");
            }

            Assert.Equal((true, storage), released);
            Assert.Equal(new[] { "1.2.3.1.1.dcm", "1.2.3.1.2.dcm", "1.2.3.1.3.dcm" }, Directory.GetFiles(storage).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(DicomFile.Open(Path.Combine(series, "IM0002")).Dataset.Get<byte[]>(DicomTag.PixelData),
                DicomFile.Open(Path.Combine(storage, "1.2.3.1.3.dcm")).Dataset.Get<byte[]>(DicomTag.PixelData));
        }
    }
}
