using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>
    /// The password-reset mail of ProductController.SendPasswordResetRequest, sent with its settings (it is not in
    /// the build yet) to the mail stand-in, which stubs/smtp/start.sh serves on port 587 under the host name the code
    /// sends to (an /etc/hosts entry and a certificate trusted for this HOME, both removed by stop.sh).
    /// </summary>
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

        static void SendPasswordResetRequest(string address, string hashedAddress)
        {
            using (SmtpClient smtpServer = new SmtpClient())
            {
                smtpServer.Host = "smtp.office365.com";
                smtpServer.Port = 587;
                smtpServer.EnableSsl = true;
                smtpServer.UseDefaultCredentials = false;
                smtpServer.Credentials = new NetworkCredential("supportinfo@company.example", "<SMTP_PASSWORD>");
                using (MailMessage msg = new MailMessage())
                {
                    msg.From = new MailAddress("supportinfo@company.example");
                    msg.Subject = "Bonelogic Account Password Reset Request";
                    msg.Body = "Title: Password reset request" + "\n\n" +
                              "Request sent from: " + ProductManager.customerID + "\n\n" +
                              "Username: " + address + " / " + hashedAddress;
                    msg.To.Add("support@company.example");
                    smtpServer.Send(msg);
                }
            }
        }

        [Fact]
        public void PasswordResetRequest_Received()
        {
            ProductManager.customerID = "board-1";
            SendPasswordResetRequest("doctor@clinic.example", "hash1");
            string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(root, "mail")).Single());
            Assert.Contains("Subject: Bonelogic Account Password Reset Request", mail);
            Assert.Contains("Request sent from: board-1", mail);
            Assert.Contains("Username: doctor@clinic.example / hash1", mail);
        }

        [Fact]
        public void PasswordResetRequest_NoMailServer_Fails()
        {
            using (Process server = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(root, "smtp.pid")))))
            {
                server.Kill();
                server.WaitForExit();
            }
            Assert.Throws<SmtpException>(() => SendPasswordResetRequest("doctor@clinic.example", "hash1"));
        }
    }
}
