/*
 * Drives startup and sign-in. It links the login and product controllers and reads a "+bodyPart"
 * argument. On start it clears the local working directory and creates an SSH connection only for
 * cloud or internal builds. Internal builds either load a body-part scene directly or offer all
 * products. Otherwise the login form drives the flow: login, an optional forced password change,
 * then a license check, whose result opens program selection with the licensed products. Each SSH
 * reply arrives in a callback and is passed through ThreadSyncUtility.Synchronize before the UI is
 * touched.
 */
using Oblevan.UI;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Oblevan
{
    public class AppController : MonoBehaviour
    {
        private LoginController loginController;
        private ProductController productController;
        private SshConnection ssh;

        private string argsBodyPart;
        [Header("Command Line Arguments")]
        [SerializeField] private string mockBodyPart;
        private void Awake()
        {
            // Both controllers must exist in the scene; the product controller gets a reference to
            // the login controller here.
            loginController = FindObjectOfType<LoginController>();
            productController = FindObjectOfType<ProductController>();
            productController.loginController = loginController;
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "+bodyPart":
                        if (i + 1 < args.Length)
                        {
                            argsBodyPart = args[i + 1];
                        }
                        // Skips the value that follows "+bodyPart", so it is not read as another
                        // switch. If the switch is the last argument, no body part is set.
                        i++;
                        break;
                    default:
                        break;
                }
            }
        }
        private void Start()
        {
            ClearWorkingDirectory();
            // Builds that are neither cloud nor internal keep a null connection, so the login,
            // license and password paths all rely on one of those two flags.
            ssh = (ProductManager.isCloudBuild || ProductManager.isInternalBuild) ? new SshConnection(string.Empty, string.Empty, Application.persistentDataPath, Application.dataPath) : null;
            StatusDisplay.SetViewCount(1);
            loginController.Login += TryLogin;
            loginController.UpdatePassword += UpdatePassword;

            if (ProductManager.isInternalBuild && argsBodyPart != null)
            {
                // The match ignores case, so "ankle" and "WRIST" are accepted. Any other value
                // loads no scene and also skips the product list below.
                if (argsBodyPart.Equals("Ankle", System.StringComparison.OrdinalIgnoreCase))
                {
                    SceneManager.LoadScene("AnkleProgram");
                }
                else if (argsBodyPart.Equals("Wrist", System.StringComparison.OrdinalIgnoreCase))
                {
                    SceneManager.LoadScene("WristProgram");
                }
            }
            else if (ProductManager.isInternalBuild)
            {
                productController.Initialize(new ProductName[] { ProductName.OrthoAnkle, ProductName.OrthoWrist, ProductName.Osteotomy });
            }
        }
        private void TryLogin(string username, string password)
        {
            NotificationUtility.Clear();
            LoginController.username = username;
            LoginController.password = password;
            // The credentials are stored on LoginController before the request, so they are
            // available to the rest of the program once login succeeds.
            LoginController.hashedUsername = LicenseCheck.CreateHashedUsername(username);
            ssh.TryLogin((success, message) =>
            {
                ThreadSyncUtility.Synchronize(() =>
                {
                    OnLoginReady(success, message);
                });
            });
        }
        private void OnLoginReady(bool success, string message)
        {
            if (success)
            {
                // A successful login whose message is "UpdatePassword" stops at the password form.
                // The license check then runs only after the new password is accepted.
                if (message.Equals("UpdatePassword"))
                {
                    loginController.ForcePasswordUpdate();
                    return;
                }
                CheckLicense();
            }
            else
            {
                // "Mismatch" marks wrong credentials; any other failure message is shown as a
                // notification.
                if (message == "Mismatch")
                {
                    loginController.IncorrectEmailOrPassword();
                }
                else
                {
                    NotificationUtility.IssueInformation(message);
                }
            }
        }
        private void CheckLicense()
        {
            StatusDisplay.SetStatus("Verifying license", 0, true);
            ssh.CheckLicense((licenseSuccess, licenseMessage, validLicenses, isUpdateAvailable, updateUrl, forcePasswordChange) =>
            {
                ThreadSyncUtility.Synchronize(() =>
                {
                    OnLicenseCheckReady(licenseSuccess, licenseMessage, validLicenses, isUpdateAvailable, updateUrl, forcePasswordChange);
                });
            });
        }
        private void UpdatePassword(string oldPassword, string newPassword)
        {
            ssh.ChangePassword((success, message) =>
            {
                ThreadSyncUtility.Synchronize(() =>
                {
                    OnUpdatePasswordReady(success, message, newPassword);
                });
            }, oldPassword, newPassword);
        }
        private void OnUpdatePasswordReady(bool success, string message, string newPassword)
        {
            if (success)
            {
                Debug.Log("Password OK");
                // The stored password is replaced before the license check runs again, so later
                // requests use the new one.
                LoginController.password = newPassword;
                productController.OpenProgramSelection();
                loginController.Close();
                CheckLicense();
            }
            else
            {
                NotificationUtility.IssueInformation("PasswordChangeFail");
                Debug.LogError("Could not update password: " + message);
            }
        }

        public void OnLicenseCheckReady(bool success, string message, ProductName[] validLicenses, bool isUpdateAvailable, string updateUrl, bool forcePasswordChange)
        {
            StatusDisplay.SetStatus(null);
            // Program selection opens whether or not the check succeeded. On failure it receives
            // no licensed products from this call.
            productController.OpenProgramSelection();
            if (success)
            {
                Debug.Log("License check message: " + message);
                if (isUpdateAvailable)
                {
                    // The notification carries an action that opens the update URL.
                    NotificationUtility.IssueInformation("UpdateAvailable", (string[])null, () => {
                        Application.OpenURL(updateUrl);
                    });
                }
                productController.Initialize(validLicenses);
            }
            else
            {
                if (!string.IsNullOrEmpty(message))
                {
                    NotificationUtility.IssueInformation(message);
                }
            }
        }

        /// <summary>
        /// Empties the working directory but keeps the folder itself. Any error is logged, and
        /// startup continues.
        /// </summary>
        private void ClearWorkingDirectory()
        {
            try
            {
                string directory = PathUtility.GetLocalWorkingDirectoryRoot();
                if (Directory.Exists(directory))
                {
                    DirectoryInfo di = new DirectoryInfo(directory);

                    foreach (FileInfo file in di.GetFiles())
                    {
                        file.Delete();
                    }
                    foreach (DirectoryInfo subDirectory in di.GetDirectories())
                    {
                        subDirectory.Delete(true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError("Unable to clear the working directory: " + ex.Message);
            }
        }
    }
}
