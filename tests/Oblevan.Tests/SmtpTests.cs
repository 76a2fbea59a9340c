using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>
    /// The launcher's password-reset mail (ProductController.SendPasswordResetRequest) to the mail stand-in, which
    /// stubs/smtp/start.sh serves on port 587 under the host name the code sends to (an /etc/hosts entry and a
    /// certificate trusted for this HOME, both removed by stop.sh).
    /// </summary>
    [Collection("Player")]
    public class SmtpTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "oblevan-smtp-" + Guid.NewGuid().ToString("N"));
        static readonly string Scripts = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/smtp"));

        public SmtpTests() => Run("start.sh");

        public void Dispose()
        {
            Run("stop.sh");
            Directory.Delete(root, true);
        }

        void Run(string script)
        {
            using (Process process = Process.Start("bash", $"{Scripts}/{script} {root}"))
                process.WaitForExit();
        }

        /// <summary>Types the address into the launcher's login window and asks for a password reset.</summary>
        static string RequestPasswordReset(string address)
        {
            Program.RegisterScenes(Launcher.CustomerProduct());
            UnityEngine.SceneManagement.SceneManager.LoadScene(Launcher.SceneName);
            return Play.Run("type Canvas/LoginWindow/emailInput " + address, "click Canvas/LoginWindow/resetPasswordButton", "frames 2", "list Canvas/Notifications");
        }

        [Fact]
        public void PasswordResetRequest_Received()
        {
            string shown = RequestPasswordReset("doctor@clinic.example");
            string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(root, "mail")).Single());
            Assert.Contains("Subject: Bonelogic Account Password Reset Request", mail);
            Assert.Contains("Request sent from: " + ProductManager.customerID, mail);
            Assert.Contains("Username: doctor@clinic.example / " + LicenseCheck.CreateHashedUsername("doctor@clinic.example"), mail);
            Assert.Contains("A PASSWORD RESET REQUEST WAS SENT TO SUPPORT", shown);
        }

        [Fact]
        public void PasswordResetRequest_NoMailServer_Fails()
        {
            using (Process server = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(root, "smtp.pid")))))
            {
                server.Kill();
                server.WaitForExit();
            }
            Assert.Contains("THE PASSWORD RESET REQUEST COULD NOT BE SENT", RequestPasswordReset("doctor@clinic.example"));
        }
    }
}
