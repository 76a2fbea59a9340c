/*
 * Drives the product launcher window. It fixes the frame rate and a 700×500 windowed resolution,
 * and wires two buttons to load the ankle or wrist scene. In cloud builds Start hides program
 * selection, opens the login controller and subscribes to its ResetPassword event, which emails a
 * reset request. Initialize records the active licenses and hides the disabler object of each
 * licensed product. OpenProgramSelection then closes login and shows the selection window.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System.Net.Mail;
using System.Net;
using System.Linq;

namespace Oblevan {
    public class ProductController : MonoBehaviour
    {
        /// <summary>
        /// Assigned from outside the inspector and must be set before Start, which calls it in both
        /// branches.
        /// </summary>
        [HideInInspector] public LoginController loginController;
        void Awake() {

            // Always set a fixed framerate to leave the GPU idling between frames - 60 FPS should be more than enough for our purposes
            Application.targetFrameRate = 60;
            // Scenes are loaded by name, so each must be included in the build.
            footAndAnkleButton.onClick.AddListener(() =>
            SceneManager.LoadScene("AnkleProgram"));
            handAndWristButton.onClick.AddListener(() =>
            SceneManager.LoadScene("WristProgram"));
            // Hidden until Initialize is called.
            selectionText.gameObject.SetActive(false);
        }

        [SerializeField] private GameObject programSelectionWindow;
        [SerializeField] private TextMeshProUGUI selectionText;
        [SerializeField] private Transform screenSize;

        [Header("Product Buttons")]
        [SerializeField] private Button footAndAnkleButton;
        [SerializeField] private Button handAndWristButton;
        /// <summary>
        /// Initialize deactivates these for licensed products and never reactivates them.
        /// </summary>
        [SerializeField] private GameObject footAndAnkleDisabler;
        [SerializeField] private GameObject handAndWristDisabler;

        [Header("Module Info")]
        [SerializeField] private GameObject osteotomyDisabler;
        void Start() {
            // Fixed 700×500 windowed resolution; Update reapplies it after any change to
            // screenSize.
            Screen.SetResolution(700, 500, false);
            if (ProductManager.isCloudBuild)
            {
                // Reset password
                loginController.ResetPassword += SendPasswordResetRequest;
                // Stays hidden until OpenProgramSelection is called.
                programSelectionWindow.SetActive(false);
                loginController.Open();
            }
            else
            {
                // Outside cloud builds login is closed and the selection window keeps its scene
                // state.
                loginController.Close();
            }
        }

        void Update() {
            if (screenSize.hasChanged) {
                // Cleared so the resolution is reapplied only once per change, not every frame.
                screenSize.hasChanged = false;
                Screen.SetResolution(700, 500, false);
            }
        }

        /// <summary>
        /// With null, no product is unlocked, yet the selection text is still shown.
        /// </summary>
        public void Initialize(ProductName[] activeLicenses) {
            selectionText.gameObject.SetActive(true);
            // Replaces any earlier value in the static ProductManager field.
            ProductManager.availableLicenses = activeLicenses;
            if (activeLicenses != null) {
              if (activeLicenses.Contains(ProductName.OrthoAnkle)) {
                footAndAnkleDisabler.SetActive(false);
              }
              if (activeLicenses.Contains(ProductName.OrthoWrist)) {
                handAndWristDisabler.SetActive(false);
              }
              if (activeLicenses.Contains(ProductName.Osteotomy)) {
                osteotomyDisabler.SetActive(false);
              }
            }

        }
   
        public void OpenProgramSelection() {
            loginController.Close();
            programSelectionWindow.SetActive(true);
        }

        /// <summary>
        /// Sends a mail on the caller's thread, since SmtpClient.Send is synchronous; client and
        /// message are disposed by the using blocks. The result is reported only through a
        /// notification key.
        /// </summary>
        private void SendPasswordResetRequest(string address)
        {

            using (SmtpClient smtpServer = new SmtpClient())
            {
                smtpServer.Host = "smtp.office365.com"; //the smtp client
                smtpServer.Port = 587;//smtp port
                // Port 587 with EnableSsl upgrades the connection with STARTTLS.
                smtpServer.EnableSsl = true;
                smtpServer.UseDefaultCredentials = false;
                smtpServer.Credentials = new NetworkCredential("supportinfo@company.example", "<SMTP_PASSWORD>");


                using (MailMessage msg = new MailMessage())
                {
                    msg.From = new MailAddress("supportinfo@company.example");
                    msg.Subject = "Bonelogic Account Password Reset Request";
                    // The body carries ProductManager.customerID, the entered address and the
                    // value CreateHashedUsername gives for it.
                    msg.Body = "Title: Password reset request" + "\n\n" +
                              "Request sent from: " + ProductManager.customerID + "\n\n" +
                              "Username: " + address + " / " + LicenseCheck.CreateHashedUsername(address);

                    msg.To.Add("support@company.example");

                    // Any exception from Send is logged with its message and reported as a
                    // failure; there is no retry.
                    try
                    {
                        smtpServer.Send(msg);
                        NotificationUtility.IssueInformation("PasswordResetSuccess");
                    }
                    catch (System.Exception ex)
                    {
                        Debug.Log("An error occured while sending a password reset request: " + ex.Message);
                        NotificationUtility.IssueInformation("PasswordResetFail");
                    }
                }
            }
        }
    }
}
