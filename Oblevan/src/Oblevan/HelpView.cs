/*
 * Drives a help screen of collapsible panels for about information, issue reporting, image
 * analysis requests, licenses and an optional documentation panel. Initialize must run before
 * Start: it creates the PanelManager that Start uses, wires the buttons and input listeners, and
 * hides the internal-only panels, which Start then shows again for internal builds. Work that
 * leaves this view, such as uploading a report, uploading an image for analysis or saving a label
 * map, is handed out through three events, and OnReportSenderComplete takes back the result of a
 * report upload. Local saves ask the user for a folder and report success or failure through
 * notifications.
 */
using System;
using System.IO;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Oblevan.UI;
using Oblevan.Utilities;
using Dicom.Imaging;

namespace Oblevan
{
    /// <summary>
    /// Controls the functionality of the help view of the application. This view shows the about
    /// information, issue reporting, image analysis requests, software licenses and documentation.
    /// </summary>
    public class HelpView : MonoBehaviour, ITabView
    {
        //--------------------
        // Panels:
        //--------------------
        [Header("Panels")]
        [SerializeField] private PanelBox aboutPanel;
        [SerializeField] private PanelBox reportIssuePanel;
        //--------------------
        // About:
        //--------------------
        [Header("About Panel")]
        [SerializeField] private TextMeshProUGUI versionText;
        //--------------------
        // Report Issue:
        //--------------------
        [Header("Report Issue Panel")]
        [SerializeField] private Button sendReportButton;
        [SerializeField] private Button saveLogsButton;
        /// <summary>
        /// Its active state marks the send button as unavailable; the three report field handlers
        /// keep it active until the title and description are non-empty and the contact passes the
        /// e-mail check.
        /// </summary>
        [SerializeField] private GameObject sendReportButtonDisabler;
        [SerializeField] private TMP_InputField titleInputField;
        [SerializeField] private TMP_InputField descriptionInputField;
        [SerializeField] private TMP_InputField contactInputField;
        /// <summary>
        /// The view only raises these events; the uploading and label map saving are done by
        /// whoever subscribes.
        /// </summary>
        public event Action<SerializableEmail> UploadReportFiles;
        public event Action<string, string> UploadImageForAnalysis;
        public event Action SaveSegmentedLabelmap;

        public int viewIndex { get; set; }
        public void SetVisible(bool value) => gameObject.SetActive(value);
        /// <summary>
        /// Created in Initialize and shared by every panel's OnContentToggled, so Start and the
        /// panel toggles fail if Initialize has not run.
        /// </summary>
        private PanelManager panelManager;
        
        [Header("Panels")]
        [SerializeField] private PanelBox softwareLicensesPanel;
        [SerializeField] private PanelBox documentationPanel;
        [SerializeField] private PanelBox imageAnalysisPanel;
        [Header("Report Issue Panel")]
        [SerializeField] private GameObject saveWorkFolderPanel;
        [SerializeField] private Button saveWorkFolderButton;
        [SerializeField] private GameObject saveSegmentedLabelMapPanel;
        [SerializeField] private Button saveSegmentedLabelMapButton;
        [Header("Image Analysis Panel")]

        [SerializeField] private TMP_InputField analysisContactInputField;
        [SerializeField] private TMP_InputField analysisDescriptionInputField;
        [SerializeField] private Button sendImageButton;
        /// <summary>
        /// Blocks sending an image until the analysis contact is a valid e-mail; the analysis
        /// description is never checked.
        /// </summary>
        [SerializeField] private GameObject sendImageButtonDisabler;

        [Header("Software Licenses Panel")]
        [SerializeField] private Button viewLicensesButton;
        [Header("Documentation Panel")]
        [SerializeField] private Button downloadInstructionsButton;

        /// <summary>
        /// Relies on Initialize having run first, both for panelManager and because Initialize
        /// hides the internal panels that this method re-shows.
        /// </summary>
        private void Start()
        {
            panelManager.SelectPanel(aboutPanel);
            if (ProductManager.isInternalBuild)
            {
                saveWorkFolderPanel.SetActive(true);
                saveSegmentedLabelMapPanel.SetActive(true);
            }
        }

        private void SaveLogFilesToFolder()
        { 
            // A cancelled dialog gives null or empty, and then nothing is copied and no
            // notification is shown.
            string targetDirectory = Dialogs.SelectFolder("Save log files to", null);
            if (!string.IsNullOrEmpty(targetDirectory))
            {         
                try
                {   
                    // Copy log files to the target directory
                    string unityLogPath = Path.Combine(Application.persistentDataPath, "Player.log");
                    // Missing logs are skipped without error, so the folder may end up with one
                    // log, both or none.
                    if (File.Exists(unityLogPath))
                        File.Copy(unityLogPath, Path.Combine(targetDirectory, "Player.log"));
                    string solverLogPath = PathUtility.GetSolverLogPath();
                    if (File.Exists(solverLogPath))
                        File.Copy(solverLogPath, Path.Combine(targetDirectory, "solver_log.txt"));
                    
                    // Inform the user
                    NotificationUtility.IssueInformation("LogsSaveSuccess", targetDirectory, () =>
                    {
                        // Runs only if the user acts on the notification, opening the chosen
                        // folder in Explorer.
                        System.Diagnostics.Process.Start("explorer.exe", targetDirectory);
                    });
                }
                catch(Exception error)
                {
                    Debug.LogError(error.ToString());
                    NotificationUtility.IssueInformation("LogsSaveFail");
                }
            }
        }

        /// <summary>
        /// Handles the view status based on the report sender's callback.
        /// </summary>
        public void OnReportSenderComplete(bool success, string message)
        {
            // Clears the "Sending report" status set in OnSendReportPressed, whether or not the
            // send succeeded.
            StatusDisplay.SetStatus(null, animated: true);
            if (success)
            {
                NotificationUtility.IssueInformation("ReportSendSuccess");
                // Fields are cleared only on success, so after a failure the user's text stays for
                // another attempt.
                titleInputField.text = string.Empty;
                descriptionInputField.text = string.Empty;
                contactInputField.text = string.Empty;
            }  
            else
            {
                Debug.LogError(message);
                NotificationUtility.IssueInformation("ReportSendFail");
            }
        }

        private void OnReportTitleChanged(string title)
        {
            if (!string.IsNullOrEmpty(title))
            {
                // A new non-empty title unblocks sending only if the other two fields are already
                // valid; otherwise the disabler stays as it was.
                if (!string.IsNullOrEmpty(descriptionInputField.text) && StringUtility.IsValidEmailAddress(contactInputField.text))
                    sendReportButtonDisabler.SetActive(false);
            }
            else
            {
                sendReportButtonDisabler.SetActive(true);
            }
        }

        private void OnReportDescriptionChanged(string description)
        {
            if (!string.IsNullOrEmpty(description))
            {
                if (!string.IsNullOrEmpty(titleInputField.text) && StringUtility.IsValidEmailAddress(contactInputField.text))
                    sendReportButtonDisabler.SetActive(false);
            }
            else
            {
                sendReportButtonDisabler.SetActive(true);
            }
        }

        private void OnReportContactChanged(string contact)
        {
            if (StringUtility.IsValidEmailAddress(contact))
            {
                if (!string.IsNullOrEmpty(titleInputField.text) && !string.IsNullOrEmpty(descriptionInputField.text))
                    sendReportButtonDisabler.SetActive(false);
            }
            else
            {
                sendReportButtonDisabler.SetActive(true);
            }
        }

        /// <summary>
        /// documentationPanel is included even though Initialize treats it as optional, so the
        /// array may hold a null last entry.
        /// </summary>
        public PanelBox[] GetPanels()
            => new PanelBox[] { aboutPanel, reportIssuePanel, imageAnalysisPanel, softwareLicensesPanel, documentationPanel };

        public void Initialize()
        {
            panelManager = new PanelManager();
            // Every panel routes its toggle to the same PanelManager, which decides which panel is
            // open.
            aboutPanel.OnContentToggled        += panelManager.SelectPanel;
            reportIssuePanel.OnContentToggled  += panelManager.SelectPanel;
            imageAnalysisPanel.OnContentToggled += panelManager.SelectPanel;
            softwareLicensesPanel.OnContentToggled += panelManager.SelectPanel;

            // All panels start collapsed so that Start's SelectPanel(aboutPanel) leaves just the
            // about panel open.
            aboutPanel.Collapse();
            reportIssuePanel.Collapse();
            imageAnalysisPanel.Collapse();
            softwareLicensesPanel.Collapse();

            saveLogsButton.onClick.AddListener(() => 
            {
                SaveLogFilesToFolder(); 
            });

            // Internal
            saveWorkFolderPanel.SetActive(false);
            saveSegmentedLabelMapPanel.SetActive(false);
            saveWorkFolderButton.onClick.AddListener(() => 
            {
                SaveWorkFolderFiles();
            });
            saveSegmentedLabelMapButton.onClick.AddListener(() => 
            {
                SaveSegmentedLabelmap?.Invoke();
            });

            // Send report
            sendReportButton.onClick.AddListener(() => 
            {
                OnSendReportPressed();
            });
            // Sending starts blocked because the report fields have not yet been validated by any
            // change handler.
            sendReportButtonDisabler.SetActive(true);
            titleInputField.onValueChanged.AddListener((value) => 
            {
                OnReportTitleChanged(value);
            });
            descriptionInputField.onValueChanged.AddListener((value) => 
            {
                OnReportDescriptionChanged(value);
            });
            contactInputField.onValueChanged.AddListener((value) => 
            {
                OnReportContactChanged(value);
            });

            // Image analysis
            analysisContactInputField.onValueChanged.AddListener((value) => 
            {
                OnImageAnalysisContactChanged(value);
            });
            sendImageButton.onClick.AddListener(() => 
            {
                // Passes the contact first and the description second, matching the order of the
                // event's two string parameters.
                UploadImageForAnalysis?.Invoke(analysisContactInputField.text, analysisDescriptionInputField.text);
            });

            viewLicensesButton.onClick.AddListener(() => 
            {
                // Opens legal.txt from the installation directory, the parent of
                // Application.dataPath, with the system's default handler.
                System.Diagnostics.Process.Start(Path.Combine(PathUtility.InstallationDirectory, "legal.txt"));
            });

            // The documentation panel and its download button are wired only when the panel is
            // assigned.
            if (documentationPanel != null)
            {
                documentationPanel.OnContentToggled += panelManager.SelectPanel;
                documentationPanel.Collapse();
                downloadInstructionsButton.onClick.AddListener(() => 
                {
                    Application.OpenURL(Application.dataPath + "/Resources/IFU Bonelogic 2.1.pdf");
                });
            }
        }   

        private void SaveWorkFolderFiles()
        {
            // The work folder is the working directory of the current timestamp.
            string workFolder = PathUtility.GetLocalWorkingDirectory() + "/";           
            string targetArchive = Dialogs.SelectFolder("Archive work folder files to", null);
            if (string.IsNullOrEmpty(targetArchive))
                return;
            // The archive is named after the current timestamp plus ".zip" and is placed in the
            // chosen folder.
            string destinationPath = Path.Combine(targetArchive, PathUtility.GetWorkFolderArchiveName());
            if (destinationPath != string.Empty)
            {
                try
                {
                    // Any exception from compressing is caught without being logged and reported
                    // with the working directory path in the notification.
                    DebugUtility.CompressFolder(workFolder, destinationPath);
                    NotificationUtility.IssueInformation("WorkFolderSaveSuccess", destinationPath, () =>
                    {
                        // Opens the folder that holds the archive, not the archive itself.
                        System.Diagnostics.Process.Start("explorer.exe", Path.GetDirectoryName(destinationPath));
                    });
                }
                catch 
                {
                    NotificationUtility.IssueInformation("WorkFolderSaveFail", PathUtility.GetLocalWorkingDirectory());             
                }
            }
        }

        /// <summary>
        /// Writes the label map voxels plus the image's dimensions and dicom-to-patient transform
        /// as one "image 3D" object in a fixed-name file.
        /// </summary>
        public void SaveSegmentedLabelMapFiles(AnnotationLabelMap annotationLabelMap, MedicalImage<short> analyzedImage)
        {
            string targetDirectory = Dialogs.SelectFolder("Save segmented label map to", null);
            if (!string.IsNullOrEmpty(targetDirectory))
            {
                try
                {                    
                    // With a null label map nothing is written and no notification appears, though
                    // the folder dialog was already shown.
                    if (annotationLabelMap != null)
                    {
                        // Compress the label map
                        short[] unpackedLabelMap = annotationLabelMap.DataShort;
                        // Each short takes two bytes, so 1000 voxels give a 2000-byte buffer.
                        byte[] temp = new byte[unpackedLabelMap.Length * 2];
                        // BlockCopy counts bytes, so temp.Length copies the whole short array.
                        Buffer.BlockCopy(unpackedLabelMap, 0, temp, 0, temp.Length);
                        byte[] b = FileIOUtility.CompressBytes(temp);

                        // Create the labelmap dmesh
                        DMesh.DMeshObject dmesh = new DMesh.DMeshObject("image 3D", new DMesh.DMeshField[]
                        {
                            DMesh.DMeshField.StringField("value type", "int16"),
                            DMesh.DMeshField.ArrayField<int>("dimensions", analyzedImage.voxelDimensions.ToIntArray()),
                            DMesh.DMeshField.ArrayField<float>("dicom to patient", analyzedImage.dicomToPatient.ToFloatArray()),
                            DMesh.DMeshField.ValueField<long>("compressed", Convert.ToInt64(true)),
                            DMesh.DMeshField.ArrayField<byte>("voxels", b)
                        });

                        // Write the labelmap
                        DMesh.DMeshObject[] workload = new DMesh.DMeshObject[] { dmesh };
                        // The object marks its voxels as compressed with the value 1, which
                        // Convert.ToInt64(true) produces.
                        byte[] arrayToWrite = DMesh.DMeshConvert.ToByteArray(workload);
                        // WriteAllBytes replaces any earlier file of this name in the same folder.
                        File.WriteAllBytes(targetDirectory + "/" + "segmentedlabelmap.dimage", arrayToWrite); // Save as .dimage for ease of use in other applications
                        NotificationUtility.IssueInformation("SegmentedLabelMapSaveSuccess", "", () =>
                        {
                            System.Diagnostics.Process.Start("explorer.exe", targetDirectory);
                        });
                    }
                }
                catch
                {                   
                    NotificationUtility.IssueInformation("SegmentedLabelMapSaveFail");
                }
            }
        }

        private void OnSendReportPressed()
        {
            StatusDisplay.SetStatus("Sending report", animated: true);         
            // Creates a timestamped working directory when none exists, so the CaseID in the
            // report body is never empty.
            if (string.IsNullOrEmpty(PathUtility.Timestamp))
                PathUtility.CreateWorkingDirectory(DateTime.Now.ToString("yy-MM-dd-HH-mm-ss"));
            SerializableEmail email = new SerializableEmail();
            // A missing customer ID is sent as "N/A" both in the customerID field and in the body.
            string customer = string.IsNullOrEmpty(ProductManager.customerID) ? "N/A" : ProductManager.customerID;
            email.customerID = customer;
            email.subject = "Bonelogic Issue Report";           
            // The body lists title, customer ID, case ID (the working directory timestamp) and
            // contact, followed by the description on its own lines.
            email.body = "Title: " + titleInputField.text + "\n\nCustomerID: " + customer + "\n\nCaseID: " + PathUtility.Timestamp +
                "\n\nContact: " + contactInputField.text + "\n\nDescription: \n" + descriptionInputField.text;
            email.fromProduct = ProductManager.productName;
            email.toAddress = "support@vendor.example";
            // Without a subscriber nothing is sent and OnReportSenderComplete is not reached, so
            // the "Sending report" status stays.
            UploadReportFiles?.Invoke(email);
        }

        /// <summary>
        /// Sets the disabler on every change, so deleting a character from a valid address blocks
        /// sending again at once.
        /// </summary>
        private void OnImageAnalysisContactChanged(string contact)
        {
            if (StringUtility.IsValidEmailAddress(contact))
                sendImageButtonDisabler.SetActive(false);
            else
                sendImageButtonDisabler.SetActive(true);
        }
    }
}
