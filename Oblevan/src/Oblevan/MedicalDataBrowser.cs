/*
 * Lets the user pick a DICOM source and browse its patients, studies and series in three linked
 * tables, then check and load the chosen series. A chosen path is either parsed from a DICOMDIR on
 * a thread, or scanned file by file. The scan is a coroutine that filters and opens files, then
 * hands them to a background thread that builds the patient/study/series hierarchy. Worker threads
 * never touch the tables; they raise updateDicomTables, and Update rebuilds the tables on the main
 * thread. Picking a row cascades: a patient fills the study table, whose first study fills the
 * series table, whose first series fills the load field. Loading validates the series, sorts its
 * slices, then decodes or reads them on a thread and hands the result to the caller's callback.
 */
using Dicom;
using Dicom.Imaging;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UI.Tables;
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System.Linq;
using System;
using System.Threading;
using SimpleFileBrowser;
using SFB;
using Dicom.Log;
using System.Diagnostics;

namespace Oblevan
{
    public class MedicalDataBrowser : MonoBehaviour
    {
        #region Public Fields
        /// <summary>
        /// Invoked by LoadDicomImages with the result of IsImageCompressed, before any image
        /// loading starts.
        /// </summary>
        public delegate void DicomLoadingCallback(bool isImageCompressed = false);
        public short defaultHU = 0;
        #endregion

        #region SerializeFields
        [Header("Buttons and Text Fields")]
        [SerializeField] private Button browseButton;
        [SerializeField] private Button loadButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button cancelParsingButton;
        [SerializeField] private TMP_InputField folderPathInputField;
        [SerializeField] private TMP_InputField loadInputField;
        /// <summary>
        /// Active at Start and whenever parsing finds no patients; DicomInfoParsed deactivates it
        /// once at least one patient exists.
        /// </summary>
        [SerializeField] private GameObject loadButtonDisabler;

        #region Tables
        [Header("Patient Table")]
        [SerializeField] private TableLayout patientEntryTable;
        [Header("Study Table")]
        [SerializeField] private TableLayout studyEntryTable;
        [Header("Series Table")]
        [SerializeField] private TableLayout seriesEntryTable;
        [Header("Table Contents")]
        [SerializeField] private TMP_FontAsset entryFont;
        [SerializeField] private Color entryTextColor;
        [SerializeField] private Color selectedColor;
        #endregion

        [Header("Loading Window")]
        [SerializeField] private LoadingWindow loadingWindow;

        #region Parsing Options
        /// <summary>
        /// allowLocalizerImages gates the LOCALIZER check on the first sorted slice in
        /// LoadDicomImages.
        /// </summary>
        [Header("Parsing Options")]
        [SerializeField] private bool allowLocalizerImages;
        /// <summary>
        /// Passed to MedicalDataReader.SortSlices and to the decompression call, so both see the
        /// same slice list.
        /// </summary>
        [SerializeField] private bool removeFirstFile;
        /// <summary>
        /// Consulted in three places: CheckFile filters scanned files by it,
        /// IsSeriesInSupportedFormat checks the selected series against it, and the decompression
        /// call receives it.
        /// </summary>
        [SerializeField] private ImageType[] supportedImageTypes;
        #endregion
        #endregion

        #region Global Variables
        public Vector3 recommendedVoxelSize = new Vector3();
        /// <summary>
        /// Either cleared and refilled by ProcessDicomFile, or replaced whole by the DICOMDIR parse
        /// thread; the tables are always built from whatever it holds when Update runs.
        /// </summary>
        private DicomStructure dicomStructure;
        private Patient currentPatient;
        private Study currentStudy;
        private Series currentSeries;
        /// <summary>
        /// The sorted slices of the series being loaded; IsImageCompressed reads files[0], so it
        /// must be assigned first.
        /// </summary>
        private DicomFile[] files;

        /// <summary>
        /// Used as the start folder of the browse dialog, the text shown after parsing, and the
        /// folder passed to decompression.
        /// </summary>
        private string currentDicomPath;
        /// <summary>
        /// Set by Run; when empty or null at load time it falls back to the local working
        /// directory.
        /// </summary>
        private string decoderOutputPath;

        /// <summary>
        /// Raised when loading starts and cleared only inside the completion callbacks, so a second
        /// LOAD click in between is refused with a notice.
        /// </summary>
        private bool loadingDicomImages;
        /// <summary>
        /// Written by worker threads when parsing ends and consumed by Update, which keeps all
        /// table work on the main thread.
        /// </summary>
        private bool updateDicomTables;

        /// <summary> The callback to invoke to setup the image settings prompt. </summary>
        private DicomLoadingCallback dicomLoadingCallback;
        /// <summary> The callback to invoke once the DICOM images have finished loading. </summary>
        private MedicalImageCallback medicalImageCallback;

        /// <summary>
        /// Compared with the first file's SOP Class UID to choose enhanced handling in
        /// IsSeriesMultiFrameImage and in the uncompressed load path.
        /// </summary>
        private const string SOP_TYPE_ENHANCED = "1.2.840.10008.5.1.4.1.1.2.1";
        /// <summary>
        /// Compared with the transfer syntax text CheckFile reads, to decide how many bytes follow
        /// a tag before its length byte.
        /// </summary>
        private const string IMPLICIT_TRANSFER_SYNTAX = "1.2.840.10008.1.2";

        /// <summary>
        /// Holds the file-gathering coroutine so the cancel button can stop it.
        /// </summary>
        private Coroutine coroutineInstance;
        /// <summary>
        /// Shared between the cancel button on the main thread and the parse thread, which checks
        /// it before each file.
        /// </summary>
        private bool stopThread;
        #endregion

        #region Monobehaviors
        private void Awake()
        {
            // Created here rather than in Start so Run, which may be called before Start, finds a
            // structure to clear.
            dicomStructure = new DicomStructure();
        }

        private void Start()
        {
            // Assign callback to BROWSE button
            browseButton.onClick.AddListener(() =>
            {
                // A cancelled dialog is expected to return an empty string, checked just below.
                var path = Dialogs.SelectFolder("Select DICOM folder", currentDicomPath);
                // A cancelled dialog yields an empty path, which leaves the shown folder and
                // currentDicomPath as they are.
                if (path != string.Empty)
                {
                    DicomFolderSelected(path);
                    // DicomFolderSelected only records paths that exist; this line stores the
                    // chosen path even when it does not.
                    currentDicomPath = path;
                }
            });

            // Assign callback to LOAD button
            loadButton.onClick.AddListener(LoadDicomImages);
            // No series is selected yet, so LOAD starts out blocked.
            loadButtonDisabler.SetActive(true);

            // Assign callback to CLOSE button
            closeButton.onClick.AddListener(() =>
            {
                SetVisible(false);
            });

            // Cancel covers both phases: stopping the coroutine ends file gathering, and
            // stopThread makes a running parse thread return before its next file.
            cancelParsingButton.onClick.AddListener(() =>
            {
                loadingWindow.Stop();
                StopCoroutine(coroutineInstance);
                stopThread = true;
            });
        }

        private void Update()
        {
            // The flag is cleared before the call so one finished parse rebuilds the tables
            // exactly once.
            if (updateDicomTables)
            {
                updateDicomTables = false;
                DicomInfoParsed();
            }
        }
        #endregion

        public void SetVisible(bool value)
        {
            gameObject.SetActive(value);
        }

        /// <summary>
        /// Setup the settings prompt to be used, if a file path is provided immediately open and setup the DICOM images in that path
        /// </summary>
        /// <param name="medicalImageCallback">[optional] The callback to use once the DICOM images are finished loading</param>
        /// <param name="pathToDicomFolder">[optional] The DICOM folder path - if used, DICOM images will load in the specified path</param>
        public void Run(MedicalImageCallback medicalImageCallback, DicomLoadingCallback dicomLoadingCallback, string pathToDicomFolder = "", string decoderOutputPath = "")
        {
            this.medicalImageCallback = medicalImageCallback;
            this.dicomLoadingCallback = dicomLoadingCallback;
            this.decoderOutputPath = decoderOutputPath;

            SetVisible(true);

            // An empty or null path only shows the browser; otherwise parsing starts at once.
            if (!string.IsNullOrEmpty(pathToDicomFolder))
            {
                DicomFolderSelected(pathToDicomFolder);
                // Clearing the selection means LoadDicomImages refuses to load until the new
                // tables select a series, so the previous series cannot be loaded by mistake.
                currentPatient = null;
                currentStudy = null;
                currentSeries = null;
            }
        }

        /// <summary>
        /// Parses DICOM file header for visual UI
        /// </summary>
        private void DicomFolderSelected(string path)
        {
            // Select DICOMDIR path
            // Check for DICOMDIR file
            if (File.Exists(path) && MedicalDataReader.IsDicomDirValid(path))
            {
                // Four cases are tried in order: a valid DICOMDIR chosen directly, a folder
                // holding a valid DICOMDIR, a folder whose parent holds a valid one, and else a
                // scan of every file under the folder. Paths are joined with a backslash.
                currentDicomPath = path;
                ParseDicomDirInfo(path);
            }
            // Otherwise, check for directory
            else if (Directory.Exists(path))
            {
                currentDicomPath = path;

                // Check for DICOMDIR file
                if (File.Exists(path + "\\DICOMDIR") && MedicalDataReader.IsDicomDirValid(path + "\\DICOMDIR"))
                {
                    // A DICOMDIR inside the folder that fails validation falls through to the
                    // parent check rather than straight to scanning.
                    ParseDicomDirInfo(path + "\\DICOMDIR");
                }
                else if (File.Exists(Directory.GetParent(path) + "\\DICOMDIR"))
                {
                    if (MedicalDataReader.IsDicomDirValid(Directory.GetParent(path) + "\\DICOMDIR"))
                    {
                        ParseDicomDirInfo(Directory.GetParent(path) + "\\DICOMDIR");
                    }
                    else
                    {
                        // The parent has a DICOMDIR that fails validation, so the folder is
                        // scanned file by file like any folder without one.
                        coroutineInstance = StartCoroutine(CreateDicomFiles(path));
                    }

                }
                // If DICOMDIR file does not exist, PARSE through all files
                else
                {
                    coroutineInstance = StartCoroutine(CreateDicomFiles(path));
                }

            }
            // If no directory or file exists, send warning
            else
            {
                // Nothing is parsed and the current tables and structure are left as they were.
                NotificationUtility.IssueInformation("FolderNotFound");
            }
        }

        #region Create Files
        IEnumerator CreateDicomFiles(string path)
        {
            // The structure is emptied before scanning, so results never mix with a previous
            // folder's patients.
            dicomStructure.Clear();
            DateTime start = DateTime.UtcNow;
            loadingWindow.Run("Gathering files...", true);

            // Lists the whole tree once for this log line; the list used below is read again,
            // recursively including subfolders.
            UnityEngine.Debug.Log("File count: " + Directory.GetFiles(path, "*.*", SearchOption.AllDirectories).Length);
            // Gather all the files
            string[] _filePaths = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
            int fileLength = _filePaths.Length;
            List<DicomFile> _files = new List<DicomFile>();

            // Parses DICOM files into an understandable format
            int counter = 0;
            for (int i = 0; i < fileLength; i++)
            {
                // Files that fail CheckFile are never opened; files that pass but fail to open are
                // logged and skipped, so one bad file does not stop the scan.
                if (CheckFile(_filePaths[i]))
                {
                    try
                    {
                        _files.Add(DicomFile.Open(_filePaths[i]));
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.Log(e.Message);
                    }
                }

                // Progress is i / count, so it never reaches 1 here; with 4 files it shows 0,
                // 0.25, 0.5 and 0.75.
                loadingWindow.SetProgressValue((float)i / fileLength);

                counter++;
                // Yields one frame after every fourth file so the loading window can redraw;
                // counter goes 1, 2, 3, 4, then resets to 0.
                if (counter > 3)
                {
                    counter = 0;
                    yield return null;
                }
            }

            TimeSpan duration = DateTime.UtcNow - start;
            UnityEngine.Debug.Log("File conversion took: " + duration.TotalSeconds.ToString("F3") + " seconds");

            // Parsing continues on a background thread; the coroutine ends here without waiting
            // for it.
            StartParseDicomFilesInFolder(_files, path);
        }

        /// <summary>
        /// Returns true only if the file has a valid DICOM header and a SOP Class UID found in its
        /// first bytes matches supportedImageTypes. Any exception, including reads beyond the
        /// buffer, is logged and gives false.
        /// </summary>
        private bool CheckFile(string file)
        {
            try
            {
                // Set attributes to normal to avoid potential read-only issues. Read-only media and
                // files without write permission keep theirs, as the file is only read.
                try { File.SetAttributes(file, FileAttributes.Normal); } catch (UnauthorizedAccessException) { } catch (IOException) { }
                // If the file is not a valid DICOM file, ignore it.
                if (!DicomFile.HasValidHeader(file))
                {
                    UnityEngine.Debug.Log("File \"" + file + "\" does not have a valid DICOM header");
                    return false;
                }

                // Reads at most 1024 bytes from offset 133; a shorter file leaves the rest of the
                // buffer zero.
                int bytesToRead = 1024;
                byte[] fileBytes = new byte[bytesToRead];

                using (BinaryReader fileReader = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read)))
                {
                    fileReader.BaseStream.Seek(133, SeekOrigin.Begin);
                    fileReader.Read(fileBytes, 0, bytesToRead);
                }

                // Starts false, so a SOP Class tag met before any transfer syntax tag is read as
                // explicit.
                bool _implicitTransferSyntax = false;

                for (int i = 0; i < fileBytes.Length; i++)
                {
                    // This extracts the Transfer Syntax of the Meta Information
                    if (fileBytes[i] == 2 && fileBytes[i] == 2 && fileBytes[i + 1] == 0 && fileBytes[i + 2] == 16 && fileBytes[i + 3] == 0)
                    {
                        // Bytes 02 00 10 00 are tag (0002,0010) in little-endian order; in
                        // explicit form the 2-byte value length sits 6 bytes after the tag start
                        // and the value starts at 8, and only the low length byte is used.
                        int _valueLength = fileBytes[i + 6];
                        string _transferSyntaxCheck = "";
                        for (int x = 0; x < _valueLength; x++)
                        {
                            int _transferSyntaxPosition = i + x + 8;
                            // Zero padding bytes are dropped, so a padded UID still compares equal
                            // to the constant.
                            if (fileBytes[_transferSyntaxPosition] != 0)
                            {
                                string _letter = System.Convert.ToChar(fileBytes[_transferSyntaxPosition]).ToString();
                                _transferSyntaxCheck = _transferSyntaxCheck + _letter;
                            }
                        }

                        // Only an exact match counts as implicit; any other transfer syntax leaves
                        // the explicit layout in use.
                        _implicitTransferSyntax = _transferSyntaxCheck.Equals(IMPLICIT_TRANSFER_SYNTAX);
                    }

                    // This extracts and compares SOP Class UIDs from the meta info
                    if (fileBytes[i] == 8)
                    {
                        // A byte 8 whose two preceding bytes are 8 then 0 is passed over, so only
                        // other 8s are tried as the start of tag (0008,0016).
                        if (fileBytes[i - 1] != 0 || fileBytes[i - 2] != 8)
                        {
                            if (fileBytes[i] == 8 && fileBytes[i + 1] == 0 && fileBytes[i + 2] == 22 && fileBytes[i + 3] == 0)
                            {
                                // Implicit layout puts the length right after the 4 tag bytes,
                                // explicit puts it after 2 more VR bytes; the value starts at
                                // offset 8 in both. For a tag at i = 50 in explicit form, the
                                // length is read at 56 and characters from 58.
                                int _tagLength = _implicitTransferSyntax ? 4 : 6;
                                int _valueLength = fileBytes[i + _tagLength];
                                string _sopClassUID = "";
                                for (int x = 0; x < _valueLength; x++)
                                {
                                    int _sopClassPosition = i + x + 8;
                                    if (fileBytes[_sopClassPosition] != 0)
                                    {
                                        string _letter = System.Convert.ToChar(fileBytes[_sopClassPosition]).ToString();
                                        _sopClassUID = _sopClassUID + _letter;
                                    }
                                }

                                // Array.Find returns the type's default when nothing matches, so
                                // an unknown UID leads to false, either through the null check or
                                // through the exception caught below.
                                if (Array.Find(supportedImageTypes, x => x.SOPClassUID.Equals(_sopClassUID)).SOPClassUID == null)
                                {
                                    UnityEngine.Debug.Log("File \"" + file + "\" in unsupported SOP Class " + _sopClassUID);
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
                UnityEngine.Debug.Log("Unable to check file: " + e.ToString());
                return false;
            }

            // Reached when no SOP Class tag is found within the bytes read.
            return false;
        }

        /// <summary>
        /// A background thread does not keep the process alive on exit; the returned Thread is not
        /// needed to finish parsing.
        /// </summary>
        Thread StartParseDicomFilesInFolder(List<DicomFile> files, string path)
        {
            var thread = new Thread(() =>
            {
                ParseDicomFilesInFolder(files, path);
            })
            { IsBackground = true };
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Parses the DICOM files located in the specified path
        /// </summary>
        /// <param name="path">DICOM folder location</param>
        private void ParseDicomFilesInFolder(List<DicomFile> files, string path)
        {
            // Runs off the main thread; its only channels back are the loading window and
            // updateDicomTables.
            loadingWindow.Reset("Parsing data...");
            // A cancel pressed during file gathering leaves stopThread true; resetting here stops
            // that stale value from aborting this new parse at once.
            stopThread = false;
            DateTime start = DateTime.UtcNow;

            // Parses DICOM files into an understandable format
            int count = files.Count;
            for (int i = 0; i < count; i++)
            {
                // On cancel the flag is reset and updateDicomTables is not raised, so the tables
                // keep their previous contents.
                if (stopThread)
                {
                    stopThread = false;
                    return;
                }

                ProcessDicomFile(files[i]);

                loadingWindow.SetProgressValue((float)i / count);
            }

            TimeSpan duration = DateTime.UtcNow - start;
            UnityEngine.Debug.Log("DICOM parsing took: " + duration.TotalSeconds.ToString("F3") + " seconds");

            loadingWindow.Stop();
            // Raised last, after all files are in the structure, so Update never builds tables
            // from a half-built hierarchy.
            updateDicomTables = true;
        }

        /// <summary>
        /// Files without a SOPClassUID are ignored; any other failure is logged and only that file
        /// is dropped.
        /// </summary>
        private void ProcessDicomFile(DicomFile dFile)
        {
            try
            {
                // Invalid files don't have data we need so we need to check this first.
                if (dFile.Dataset.Contains(DicomTag.SOPClassUID))
                {
                    try
                    {
                        // Missing values become "N/A", so all files lacking a PatientID fall under
                        // one "N/A" patient, and likewise for study and series UIDs.
                        string patientID = dFile.Dataset.Get<string>(DicomTag.PatientID, "N/A");
                        string studyUID = dFile.Dataset.Get<string>(DicomTag.StudyInstanceUID, "N/A");
                        string seriesUID = dFile.Dataset.Get<string>(DicomTag.SeriesInstanceUID, "N/A");
                        string seriesNumber = dFile.Dataset.Get<string>(DicomTag.SeriesNumber, "N/A");
                        string filePath = dFile.File.Name;

                        // Associate the studies to a specific patient
                        if (!dicomStructure.patientIDs.Contains(patientID))
                        {
                            // The first file seen for a patient, study or series supplies its
                            // descriptive fields; later files in that group only add their path.
                            dicomStructure.AddPatient(new Patient(
                                dFile.Dataset.Get<string>(DicomTag.PatientName, "N/A"),
                                patientID,
                                dFile.Dataset.Get<string>(DicomTag.PatientComments, "N/A")));
                        }

                        // Associate the series to a specific study
                        if (!dicomStructure.GetPatient(patientID).studyIDs.Contains(studyUID))
                        {
                            dicomStructure.GetPatient(patientID).AddStudy(new Study(
                                studyUID,
                                dFile.Dataset.Get<string>(DicomTag.StudyID, "N/A"),
                                dFile.Dataset.Get<string>(DicomTag.AccessionNumber, "N/A"),
                                dFile.Dataset.Get<string>(DicomTag.StudyDate, "N/A"),
                                dFile.Dataset.Get<string>(DicomTag.StudyTime, "N/A"),
                                dFile.Dataset.Get<string>(DicomTag.StudyDescription, "N/A")));
                        }

                        // Associate the files to a specific series
                        if (!dicomStructure.GetPatient(patientID).GetStudy(studyUID).seriesIDs.Contains(seriesUID))
                        {
                            // imageType joins the first two ImageType values with a slash, such as
                            // "ORIGINAL/PRIMARY". The file path is then appended to this series
                            // whether or not the series was just created.
                            dicomStructure.GetPatient(patientID).GetStudy(studyUID).AddSeries(new Series(
                                seriesUID,
                                seriesNumber,
                                dFile.Dataset.Get<string>(DicomTag.SeriesDate, "N/A"),
                                dFile.Dataset.Get<string>(DicomTag.SeriesTime, "N/A"),
                                dFile.Dataset.Get<string>(DicomTag.SeriesDescription, "N/A"),
                                dFile.Dataset.Get<string>(DicomTag.ImageType, 0, "N/A") + "/" + dFile.Dataset.Get<string>(DicomTag.ImageType, 1, "N/A"),
                                dFile.Dataset.Get<string>(DicomTag.Modality, "N/A"),
                                dFile.Dataset.Get<string>(DicomTag.BodyPartExamined, "N/A")));
                        }

                        // Associate the files to the series
                        dicomStructure.GetPatient(patientID).GetStudy(studyUID).GetSeries(seriesUID).AddFileToSeries(filePath);
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.Log(e.ToString());
                    }
                }
            }
            catch
            {
                // suppress
            }

        }

        /// <summary>
        /// With no argument the text field shows currentDicomPath; an empty result clears the
        /// tables, the load field and the selection, and blocks LOAD.
        /// </summary>
        private void DicomInfoParsed(string path = null)
        {
            if (dicomStructure.patientList.Count < 1)
            {
                NotificationUtility.IssueInformation("NoPatients");

                folderPathInputField.text = string.Empty;
                ClearTables();
                UpdateLoadInputField();
                loadButtonDisabler.SetActive(true);
            }
            else
            {
                folderPathInputField.text = path != null ? path : currentDicomPath;
                loadButtonDisabler.SetActive(false);

                // Starts the cascade: the patient table selects its first row, which fills the
                // study and series tables.
                StartCoroutine(UpdatePatientTable());
            }
        }
        #endregion

        #region Updating Tables
        /// <summary>
        /// Highlights the clicked row, returns every other row to its stored stripe colour, and
        /// rebuilds the study table for the new patient.
        /// </summary>
        private void OnChangePatient(Patient patient, TableRow selectedRow)
        {
            if (patient == null)
            {
                UnityEngine.Debug.LogError("Index out of bounds");
                return;
            }
            // Clicking the already selected patient does nothing, so the study table is not
            // rebuilt needlessly.
            if (currentPatient == patient)
                return;

            currentPatient = patient;
            foreach (TableRow row in patientEntryTable.Rows)
            {
                if (row.Equals(selectedRow))
                {
                    foreach (TableCell cell in row.Cells)
                    {
                        cell.image.color = selectedColor;
                    }
                }
                else
                {
                    foreach (TableCell cell in row.Cells)
                    {
                        cell.image.color = row.originalColor;
                    }
                }
            }

            // The study table ends by selecting its first study, which in turn rebuilds the series
            // table.
            StartCoroutine(UpdateStudyTable());
        }

        /// <summary>
        /// Same pattern as OnChangePatient, one level down.
        /// </summary>
        private void OnChangeStudy(Study study, TableRow selectedRow)
        {
            if (study == null)
            {
                UnityEngine.Debug.LogError("Index out of bounds");
                return;
            }
            if (currentStudy == study)
                return;

            currentStudy = study;
            foreach (TableRow row in studyEntryTable.Rows)
            {
                if (row.Equals(selectedRow))
                {
                    foreach (TableCell cell in row.Cells)
                    {
                        cell.image.color = selectedColor;
                    }
                }
                else
                {
                    foreach (TableCell cell in row.Cells)
                    {
                        cell.image.color = row.originalColor;
                    }
                }
            }

            // The series table selects its first series when done, which fills the load field.
            StartCoroutine(UpdateSeriesTable());
        }

        /// <summary>
        /// The last step of the cascade: the selected series becomes what LOAD will use.
        /// </summary>
        private void OnChangeSeries(Series series, TableRow selectedRow)
        {
            if (series == null)
            {
                UnityEngine.Debug.LogError("Index out of bounds");
                return;
            }
            if (currentSeries == series)
                return;

            currentSeries = series;
            foreach (TableRow row in seriesEntryTable.Rows)
            {
                if (row.Equals(selectedRow))
                {
                    foreach (TableCell cell in row.Cells)
                    {
                        cell.image.color = selectedColor;
                    }
                }
                else
                {
                    foreach (TableCell cell in row.Cells)
                    {
                        cell.image.color = row.originalColor;
                    }
                }
            }

            // The load field is only updated here and when the tables are emptied.
            UpdateLoadInputField();
        }

        /// <summary>
        /// Builds one clickable row per patient, one row per frame, then selects the first patient.
        /// Rows are made clickable by adding a Button with no transition or keyboard navigation, so
        /// only the colour code here changes their look.
        /// </summary>
        IEnumerator UpdatePatientTable()
        {
            int colorCounter = 0;
            // Rows from a previous parse are removed first so the table matches the current
            // structure.
            patientEntryTable.ClearRows();

            foreach (Patient patient in dicomStructure.patientList)
            {
                var newRow = patientEntryTable.AddRow(0);

                newRow.preferredHeight = 30;

                // Create button visual feedback component
                Button btn = newRow.gameObject.AddComponent<Button>();
                btn.targetGraphic = newRow.image;
                btn.transition = Selectable.Transition.None;
                Navigation nav = btn.navigation;
                nav.mode = Navigation.Mode.None;
                btn.navigation = nav;
                // In C# 5 and later each foreach pass gets a fresh patient variable, so every
                // row's listener selects its own patient and row.
                btn.onClick.AddListener(() =>
                {
                    OnChangePatient(patient, newRow);
                });

                newRow.AddCell(CreateCellContent(patient.name));
                newRow.AddCell(CreateCellContent(patient.id));
                newRow.AddCell(CreateCellContent(patient.comments));

                // Even rows get CellBackgroundColor and odd rows the alternate; originalColor
                // keeps it so deselected rows can return to their stripe.
                Color cellColor = colorCounter % 2 == 0 ? patientEntryTable.CellBackgroundColor : patientEntryTable.CellBackgroundColorAlternate;
                newRow.originalColor = cellColor;
                foreach (var x in newRow.Cells)
                {
                    x.dontUseTableCellBackground = true;
                    x.image.color = cellColor;
                    x.padding = new RectOffset
                    {
                        left = 10,
                        right = 10
                    };
                }

                colorCounter++;
                // One row per frame keeps large structures from stalling the UI while the table is
                // built.
                yield return null;
            }

            // Selection waits until every row exists, since it repaints all rows of the table.
            if (dicomStructure.patientList.Count > 0)
            {
                OnChangePatient(dicomStructure.patientList[0], patientEntryTable.Rows[0]);
            }
        }

        /// <summary>
        /// Same construction as UpdatePatientTable, listing the studies of currentPatient and
        /// selecting the first.
        /// </summary>
        IEnumerator UpdateStudyTable()
        {
            int colorCounter = 0;
            studyEntryTable.ClearRows();

            foreach (Study study in currentPatient.studyList)
            {
                var newRow = studyEntryTable.AddRow(0);

                newRow.preferredHeight = 30;

                // Create button visual feedback component
                Button btn = newRow.gameObject.AddComponent<Button>();
                btn.targetGraphic = newRow.image;
                btn.transition = Selectable.Transition.None;
                Navigation nav = btn.navigation;
                nav.mode = Navigation.Mode.None;
                btn.navigation = nav;
                btn.onClick.AddListener(() =>
                {
                    OnChangeStudy(study, newRow);
                });

                newRow.AddCell(CreateCellContent(study.studyID));
                newRow.AddCell(CreateCellContent(study.accessionNumber));
                newRow.AddCell(CreateCellContent(study.date));
                newRow.AddCell(CreateCellContent(study.time));
                newRow.AddCell(CreateCellContent(study.description));

                Color cellColor = colorCounter % 2 == 0 ? studyEntryTable.CellBackgroundColor : studyEntryTable.CellBackgroundColorAlternate;
                newRow.originalColor = cellColor;
                foreach (var x in newRow.Cells)
                {
                    x.dontUseTableCellBackground = true;
                    x.image.color = cellColor;
                    x.padding = new RectOffset
                    {
                        left = 10,
                        right = 10
                    };
                }

                colorCounter++;
                yield return null;
            }

            // A patient with no studies leaves currentStudy and the series table unchanged.
            if (currentPatient.studyList.Count > 0)
            {
                OnChangeStudy(currentPatient.studyList[0], studyEntryTable.Rows[0]);
            }
        }

        /// <summary>
        /// Same construction, listing the series of currentStudy and selecting the first.
        /// </summary>
        IEnumerator UpdateSeriesTable()
        {
            int colorCounter = 0;
            seriesEntryTable.ClearRows();

            foreach (Series series in currentStudy.seriesList)
            {
                var newRow = seriesEntryTable.AddRow(0);

                newRow.preferredHeight = 30;

                // Create button visual feedback component
                Button btn = newRow.gameObject.AddComponent<Button>();
                btn.targetGraphic = newRow.image;
                btn.transition = Selectable.Transition.None;
                Navigation nav = btn.navigation;
                nav.mode = Navigation.Mode.None;
                btn.navigation = nav;
                btn.onClick.AddListener(() =>
                {
                    OnChangeSeries(series, newRow);
                });

                newRow.AddCell(CreateCellContent(series.seriesNumber));
                newRow.AddCell(CreateCellContent(series.date));
                newRow.AddCell(CreateCellContent(series.time));
                newRow.AddCell(CreateCellContent(series.imageType));
                newRow.AddCell(CreateCellContent(series.modality));
                newRow.AddCell(CreateCellContent(series.description));

                Color cellColor = colorCounter % 2 == 0 ? seriesEntryTable.CellBackgroundColor : seriesEntryTable.CellBackgroundColorAlternate;
                newRow.originalColor = cellColor;
                foreach (var x in newRow.Cells)
                {
                    x.dontUseTableCellBackground = true;
                    x.image.color = cellColor;
                    x.padding = new RectOffset
                    {
                        left = 10,
                        right = 10
                    };
                }

                colorCounter++;
                yield return null;
            }

            // A study with no series leaves currentSeries as it was.
            if (currentStudy.seriesList.Count > 0)
            {
                OnChangeSeries(currentStudy.seriesList[0], seriesEntryTable.Rows[0]);
            }
        }

        /// <summary>
        /// Reads currentPatient and currentStudy only when a series is selected; the text is name,
        /// study description, then body part and modality, as in "N/A - Chest - CHEST CT".
        /// </summary>
        private void UpdateLoadInputField()
        {
            loadInputField.text = currentSeries != null ? currentPatient.name + " - " + currentStudy.description + " - " + currentSeries.bodyPartExamined + " " + currentSeries.modality : string.Empty;
        }

        /// <summary>
        /// Returns a parentless text object; TableRow.AddCell receives it to place in a cell.
        /// </summary>
        private RectTransform CreateCellContent(string text)
        {
            GameObject obj = new GameObject("Text", typeof(RectTransform));

            TextMeshProUGUI textUGUI = obj.AddComponent<TextMeshProUGUI>();
            textUGUI.font = entryFont;
            textUGUI.fontSize = 14;
            textUGUI.color = entryTextColor;
            textUGUI.text = text;
            textUGUI.alignment = TextAlignmentOptions.Left;

            return obj.transform as RectTransform;
        }

        /// <summary>
        /// Besides removing rows and clearing each level's selection, each table's height is set to
        /// zero so the empty tables collapse in the layout.
        /// </summary>
        private void ClearTables()
        {
            patientEntryTable.ClearRows();
            currentPatient = null;
            RectTransform pt = patientEntryTable.GetComponent<RectTransform>();
            pt.sizeDelta = new Vector2(pt.sizeDelta.x, 0);
            patientEntryTable.GetComponent<LayoutElement>().preferredHeight = 0;

            studyEntryTable.ClearRows();
            currentStudy = null;
            RectTransform st = studyEntryTable.GetComponent<RectTransform>();
            st.sizeDelta = new Vector2(st.sizeDelta.x, 0);
            studyEntryTable.GetComponent<LayoutElement>().preferredHeight = 0;

            seriesEntryTable.ClearRows();
            currentSeries = null;
            RectTransform stt = seriesEntryTable.GetComponent<RectTransform>();
            stt.sizeDelta = new Vector2(stt.sizeDelta.x, 0);
            seriesEntryTable.GetComponent<LayoutElement>().preferredHeight = 0;
        }
        #endregion

        #region Load DICOM Images
        /// <summary>
        /// The worker thread replaces dicomStructure with the reader's result rather than filling
        /// it in place. Progress goes through ThreadSyncUtility.Synchronize, and updateDicomTables
        /// hands the finished structure to Update.
        /// </summary>
        private void ParseDicomDirInfo(string path)
        {
            dicomStructure.Clear();
            loadingWindow.Run("Parsing data...", false);

            new Thread(() =>
            {
                dicomStructure = MedicalDataReader.ParseDicomDirInfo(path, progress => {
                    ThreadSyncUtility.Synchronize(() =>
                    {
                        loadingWindow.SetProgressValue(progress);
                    });
                });
                loadingWindow.Stop();
                updateDicomTables = true;
            }).Start();
        }

        /// <summary>
        /// Guards run in order: an already running load, no selection, unsupported SOP class, too
        /// few slices or frames, then missing geometry tags. currentSeries is checked first because
        /// every later check reads currentSeries.files[0].
        /// </summary>
        private void LoadDicomImages()
        {
            if (loadingDicomImages)
            {
                NotificationUtility.IssueInformation("LoadingDICOM");
                return;
            }

            // Each failing check issues its own notice, so this method just returns.
            if (currentSeries == null || !IsSeriesInSupportedFormat() || !IsSeriesMultiFrameImage() || !ValidateDicomFiles())
            {
                return;
            }

            // Sort the dicom slices
            files = MedicalDataReader.SortSlices(currentSeries, removeFirstFile).ToArray();
            // Verify if it a localizer image
            if (!allowLocalizerImages && files[0].Dataset.Get<string[]>(DicomTag.ImageType, 0).Contains("LOCALIZER"))
            {
                // Reached when localizers are not allowed and the first sorted slice has LOCALIZER
                // among its ImageType values.
                NotificationUtility.IssueError("UnsuitableDICOM");
                NotificationUtility.IssueInformation("LocalizerImage");
                return;
            }

            // Must follow the sort, since it reads files[0].
            bool isImageCompressed = IsImageCompressed();
            // The caller's prompt is set up before the images arrive, with the compression flag it
            // may need.
            dicomLoadingCallback(isImageCompressed);
            loadingDicomImages = true;

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // Identifiers and the SOP class for both load paths come from this first sorted slice.
            var file = files[0];

            if (isImageCompressed)
            {
                if (decoderOutputPath == null || decoderOutputPath.Equals(""))
                {
                    decoderOutputPath = PathUtility.GetLocalWorkingDirectory();
                }
                // Compressed series go through the decoder with the patient, study and series
                // UIDs; the flag is cleared and the result forwarded in the completion callback.
                MedicalDataReader.DecompressDicomImagesInThread(files, currentDicomPath, 
                    decoderOutputPath, 
                    file.Dataset.Get<string>(DicomTag.PatientID, 0), 
                    file.Dataset.Get<string>(DicomTag.StudyInstanceUID, 0), 
                    file.Dataset.Get<string>(DicomTag.SeriesInstanceUID, 0), 
                    supportedImageTypes, 
                    removeFirstFile, 
                    (medicalImage) => {
                        loadingDicomImages = false;
                        medicalImageCallback.Invoke(medicalImage);
                        sw.Stop();
                        UnityEngine.Debug.Log("Decoding and loading DICOM images took: " + sw.Elapsed.Seconds + "." + sw.ElapsedMilliseconds + " seconds");
                    }
                );
            }
            else
            {
                // Uncompressed series are read directly; the second argument is true when the
                // first slice's SOP class matches SOP_TYPE_ENHANCED.
                MedicalDataReader.LoadDicomImagesInThread(files, 
                    file.Dataset.Get<string>(DicomTag.SOPClassUID, 0).Equals(SOP_TYPE_ENHANCED), 
                    (medicalImage) => {
                        loadingDicomImages = false;
                        medicalImageCallback.Invoke(medicalImage);
                        sw.Stop();
                        UnityEngine.Debug.Log("Loading DICOM images took: " + sw.Elapsed.Seconds + "." + sw.ElapsedMilliseconds + " seconds");
                    }
                );
            }

            // The browser hides as soon as loading starts; the result arrives later through
            // medicalImageCallback.
            SetVisible(false);
        }

        /// <summary>
        /// Only the first file of the series is checked; on failure the names of all supported
        /// types are shown in one notice.
        /// </summary>
        private bool IsSeriesInSupportedFormat() 
        {
            var imageType = currentSeries.files[0].Dataset.Get<string>(DicomTag.SOPClassUID, 0);

            foreach (var supported in supportedImageTypes) 
            {
                if (imageType.Equals(supported.SOPClassUID)) 
                {
                    return true;
                }
            }

            UnityEngine.Debug.LogWarning("Attempting to load an image with the SOP Class UID of " + imageType);

            // For names A, B and C the loop gives "A, B, C, ", trimming two characters gives "A,
            // B, C", and replacing the last comma gives "A, B and C".
            string supportedFormats = string.Empty;

            if (supportedImageTypes.Length == 1) 
            {
                supportedFormats = supportedImageTypes[0].Name;
            }
            else 
            {
                for (int i = 0; i < supportedImageTypes.Length; i++) 
                {
                    supportedFormats += supportedImageTypes[i].Name + ", ";
                }
                supportedFormats = supportedFormats.Substring(0, supportedFormats.Length - 2);
                supportedFormats = StringUtility.ReplaceLastOccurrence(supportedFormats, ",", " and");
            }

            NotificationUtility.IssueInformation("SupportedDICOMFormats", supportedFormats);
            return false;
        }

        /// <summary>
        /// Passes when the series has more than one file; a single enhanced file also passes when
        /// it reports more than one frame. One enhanced file with 120 frames passes, while one file
        /// of any other class fails.
        /// </summary>
        private bool IsSeriesMultiFrameImage()
        {
            string imageType = currentSeries.files[0].Dataset.Get<string>(DicomTag.SOPClassUID, 0);
            // only do this check if it's an enhanced dicom file
            if (imageType.Equals(SOP_TYPE_ENHANCED))
            {
                if (currentSeries.files.Count > 1)
                {
                    return true;
                }

                // handle if it's just a single file with multiple frames
                if (currentSeries.files[0].Dataset.Get<int>(DicomTag.NumberOfFrames, 0) > 1)
                {
                    return true;
                }

                NotificationUtility.IssueError("UnsuitableDICOM");
                NotificationUtility.IssueInformation("SingleSlice");
                return false;
            }

            if (currentSeries.files.Count > 1)
            {
                return true;
            }

            NotificationUtility.IssueError("UnsuitableDICOM");
            NotificationUtility.IssueInformation("SingleSlice");
            return false;
        }

        /// <summary>
        /// Anything other than the three uncompressed transfer syntaxes counts as compressed; if
        /// the syntax cannot be read, a warning is logged and the series is treated as
        /// uncompressed.
        /// </summary>
        private bool IsImageCompressed()
        {
            try
            {
                var transferSyntax = files[0].FileMetaInfo.TransferSyntax;
                bool isImageCompressed = !(transferSyntax == DicomTransferSyntax.ImplicitVRLittleEndian ||
                    transferSyntax == DicomTransferSyntax.ExplicitVRLittleEndian ||
                    transferSyntax == DicomTransferSyntax.ExplicitVRBigEndian);
                return isImageCompressed;
            }
            catch
            {
                UnityEngine.Debug.LogWarning("DICOM Transfer Syntax not found");
                return false;
            }
        }

        /// <summary>
        /// The values fetched here are discarded; a tag counts as present when fetching it does not
        /// throw. Each file must yield an orientation and a position, and the first file a pixel
        /// spacing; the first missing tag is named in a notice and stops the check.
        /// </summary>
        private bool ValidateDicomFiles() 
        {
            // verify the image orientation patient for each frame
            foreach (var dicomFile in currentSeries.files)
            {
                try
                {
                    // Orientation is tried first in the first per-frame functional group, then in
                    // the shared functional group, then as a top-level tag.
                    dicomFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence, 0).Items[0]
                        .Get<DicomSequence>(DicomTag.PlaneOrientationSequence, 0).Items[0]
                        .Get<float[]>(DicomTag.ImageOrientationPatient, 0);
                }
                catch
                {
                    try
                    {
                        dicomFile.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence, 0).Items[0]
                            .Get<DicomSequence>(DicomTag.PlaneOrientationSequence, 0).Items[0]
                            .Get<float[]>(DicomTag.ImageOrientationPatient, 0);
                    }
                    catch
                    {
                        try
                        {
                            dicomFile.Dataset.Get<float[]>(DicomTag.ImageOrientationPatient, 0);
                        }
                        catch
                        {
                            NotificationUtility.IssueError("UnsuitableDICOM");
                            NotificationUtility.IssueInformation("MissingDICOMTag", DicomTag.ImageOrientationPatient.ToString());
                            return false;
                        }
                    }
                }

                try
                {
                    // Position is tried in the first per-frame functional group and then at top
                    // level; the shared group is not consulted for it.
                    dicomFile.Dataset.Get<DicomSequence>(DicomTag.PerFrameFunctionalGroupsSequence, 0).Items[0]
                        .Get<DicomSequence>(DicomTag.PlanePositionSequence, 0).Items[0]
                        .Get<float[]>(DicomTag.ImagePositionPatient, 0);
                }
                catch
                {
                    try
                    {
                        dicomFile.Dataset.Get<float[]>(DicomTag.ImagePositionPatient, 0);
                    }
                    catch
                    {
                        NotificationUtility.IssueError("UnsuitableDICOM");
                        NotificationUtility.IssueInformation("MissingDICOMTag", DicomTag.ImagePositionPatient.ToString());
                        return false;
                    }
                }
            }

            // verify this exists for at least the first frame in the series, though it should be the same across the entire series
            var firstFile = currentSeries.files[0];
            try
            {
                // Pixel spacing is tried in the shared functional group, then at top level, for
                // the first file only.
                firstFile.Dataset.Get<DicomSequence>(DicomTag.SharedFunctionalGroupsSequence, 0).Items[0]
                    .Get<DicomSequence>(DicomTag.PixelMeasuresSequence, 0).Items[0]
                    .Get<float[]>(DicomTag.PixelSpacing, 0);
            }
            catch
            {
                try
                {
                    firstFile.Dataset.Get<float[]>(DicomTag.PixelSpacing, 0);
                }
                catch
                {
                    NotificationUtility.IssueError("UnsuitableDICOM");
                    NotificationUtility.IssueInformation("MissingDICOMTag", DicomTag.PixelSpacing.ToString());
                    return false;
                }
            }

            // Reached only when every file has orientation and position and the first file has
            // pixel spacing.
            return true;
        }
        #endregion
    }
}
