/*
 * Drives the Help tab's issue report and image analysis request through the player's console after
 * a login, then checks what reached the server's folder. Each test builds commands from the
 * helpView path prefix and waits on a confirmation text. It then finds the relayed mail in the
 * server's outbox and opens the files the mail points to. The issue report must leave the player
 * log and an email.json in the customer's case folder. The analysis request must leave a zipped
 * case whose case data lacks the patient's name.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>The Help tab of the cloud build against the server stand-in, after the customer's login (see CloudAnalysisTests).</summary>
    [Collection("Player")]
    public class CloudHelpTests : IClassFixture<SshServer>
    {
        /// <summary>
        /// Prefix of the Help tab's object paths; console commands append a child name to it, as in
        /// help + "sendReportButton".
        /// </summary>
        const string help = "Canvas/helpView/";
        readonly SshServer server;

        /// <summary>
        /// xUnit hands the same SshServer to every test of the class, so outbox and folders may
        /// hold files from earlier tests.
        /// </summary>
        public CloudHelpTests(SshServer server) => this.server = server;

        /// <summary>The e-mail that the server relayed with the subject.</summary>
        string Relayed(string subject) => Directory.GetFiles(Path.Combine(server.Root, "outbox")).Select(File.ReadAllText).LastOrDefault(mail => mail.Contains(subject));

        [Fact]
        public void IssueReportUploadsTheLogsAndTheServerRelaysTheMail()
        {
            CloudAnalysisTests.LogIn();
            Try.Try.Open(ProgramScene.Ankle, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
            Play.Run("click Canvas/Tabs/helpViewTab", "type " + help + "titleInputField Crash", "type " + help + "descriptionInputField It stopped",
                "type " + help + "contactInputField doctor@clinic");
            // With the contact doctor@clinic the click does not reach the send button; the console
            // reports the button as covered.
            Assert.Contains("covered by", Play.Run("click " + help + "sendReportButton"));

            // Only after the contact is retyped as a full address does the send go through and the
            // sent text appear.
            LoginTests.Until("text \"THE REPORT WAS SENT\"", "type " + help + "contactInputField doctor@clinic.example", "click " + help + "sendReportButton");
            string mail = Relayed("Bonelogic Issue Report");
            Assert.Contains("Title: Crash", mail);
            Assert.Contains("Contact: doctor@clinic.example", mail);
            // The mail names the uploaded log by its path under the customer's case folder.
            Assert.Contains("/" + PathUtility.GetCustomerLinuxCaseFolder() + "/Player.log", mail);
            string caseFolder = Path.Combine(server.Root, PathUtility.GetCustomerLinuxCaseFolder());
            // The uploaded log carries the Customer ID line that the player writes at start.
            Assert.Contains("Customer ID", File.ReadAllText(Path.Combine(caseFolder, "Player.log")));
            Assert.True(File.Exists(Path.Combine(caseFolder, "email.json")));
        }

        [Fact]
        public void ImageAnalysisRequestUploadsTheAnonymisedCaseWhereTheMailSays()
        {
            CloudAnalysisTests.LogIn();
            PatientIn3D.Load();
            // The working folder that the DICOM load makes (FlowController.ClearScene), which PatientIn3D skips.
            PathUtility.CreateWorkingDirectory("24-01-02-03-04-05");
            LoginTests.Until("text \"THE IMAGE WAS SENT FOR ANALYSIS\"", "click Canvas/Tabs/helpViewTab", "type " + help + "analysisContactInputField doctor@clinic.example",
                "type " + help + "analysisDescriptionInputField Please measure", "click " + help + "sendImageButton");

            string mail = Relayed("Image Analysis Request");
            Assert.Contains("Description: Please measure", mail);
            // The relayed mail is JSON; the last line of its body is the server path of the
            // upload.
            string location = Newtonsoft.Json.Linq.JObject.Parse(mail)["body"].ToString().Split('\n').Last();
            // The leading slash is trimmed because Path.Combine would otherwise return the rooted
            // path alone and drop the server root.
            string uploaded = Path.Combine(server.Root, location.TrimStart('/'));
            // The expected path is the working folder's name with -TBA under the hashed user's
            // data folder.
            Assert.Equal("/home/data/" + LoginController.hashedUsername + "/24-01-02-03-04-05-TBA/P1_240102030405.ankle", location);
            // A fresh folder per run, so files from an earlier unpack cannot satisfy the checks.
            string unpacked = Path.Combine(Path.GetTempPath(), "oblevan-tba-" + System.Guid.NewGuid().ToString("N"));
            ZipUtility.Decompress(uploaded, unpacked, true);
            string caseData = File.ReadAllText(Path.Combine(unpacked, "caseData.json"));
            // Anonymisation: the patient name string must be absent from the unpacked case data.
            Assert.DoesNotContain("Doe^Jane", caseData);
            Assert.True(File.Exists(Path.Combine(unpacked, "image.lz4")));
            Directory.Delete(unpacked, true);
        }
    }
}
