using Oblevan.DMesh;
using Oblevan.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;
using Mesh = UnityEngine.Mesh;

namespace Oblevan
{
    public class FlowController : MonoBehaviour
    {
        [DllImport("user32.dll")]
        static extern bool SetWindowText(IntPtr hwnd, string lpString);

        [DllImport("user32.dll")]
        static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = false)]
        static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

        private Action triangleAdjacencyHandler;

        [SerializeField]
        private Main3DView mainView = null;

        [SerializeField]
        private ResultsView resultsView = null;

        [SerializeField]
        private ManualCorrectionView manualCorrectionView = null;

        [SerializeField]
        private OsteotomyView osteotomyView = null;

        [SerializeField]
        private HelpView helpView = null;

        [SerializeField]
        private SettingsView settingsView = null;

        [SerializeField]
        private MedicalDataBrowser medicalDataBrowser = null;

        [SerializeField]
        private MedicalImageDrawer medicalImageDrawer = null;

        [SerializeField]
        private UIManager uiManager = null;

        [SerializeField]
        private DicomServer dicomServer = null;

        [Header("Exit Panel")]
        [SerializeField]
        private Button saveReportButton = null;

        [SerializeField]
        private Button exitProgramButton = null;

        [SerializeField]
        private GameObject saveReportButtonDisabler = null;

        [SerializeField]
        private Button saveCaseButton = null;

        [SerializeField]
        private GameObject saveCaseButtonDisabler = null;

        [Header("Anatomy Specific")]
        [SerializeField]
        private string bodyPart = null;

        [SerializeField]
        private ProductName productName;

        [SerializeField]
        private string executableName = null;

        [SerializeField]
        private string programName = null;

        [SerializeField]
        private string caseFileExtension = null;

        [SerializeField]
        private string[] analysisTemplateNames = null;

        [SerializeField]
        private string projectionTemplatePath = null;

        [SerializeField]
        private bool internalOnlyLandmarks;

        private List<Analysis> analyses = null;
        private AnalysisTemplate[] analysisTemplates = null;
        private Dictionary<string, float> measurements = null;

        [Header("Remote Server")]
        [SerializeField]
        private string remoteBaseDir;

        [SerializeField]
        private string remoteBaseDirInternal;

        [SerializeField]
        private string remoteSolverDir = null;

        [SerializeField]
        private string remoteSolverDirInternal = null;

        [SerializeField]
        private string solverName = null;

        private MeshManager meshManager = null;
        private MeshManager analyzedMeshesManager = null;
        private MeshManager correctedMeshesManager = null;
        private DMesh.Mesh[] analyzedDMeshMeshes = null;
        private DMesh.Mesh[] correctedDMeshMeshes = null;
        private DMesh.VolumeMesh[] analyzedVolumeDMeshes = null;
        private IntPtr optionsPtr;

        private MedicalImage<short> currentImage = null;
        private MedicalImage<short> analyzedImage = null;
        private int bodyPartLaterality = 0;

        private bool remoteDataDeleted = true;

        private LocalStandaloneSolver localSolver = null;
        private SshConnection sshConnection = null;

        private short isoSurfaceThreshold = 300;

        public bool deleteWorkingDirAfter;

        public bool useAutomatedWorkflow = false;
        string argsInputPath = null;
        string argsOutputPath = null;
        string argsSeedsFilePath = null;
        int argsPatientIndex = 0;
        int argsStudyIndex = 0;
        int argsSeriesIndex = 0;
        string argsCasePath = null;

        [Header("Command Line Arguments")]
        [TextArea]
        public string mockInputPath;
        [TextArea]
        public string mockOutputPath;
        [TextArea]
        public string mockSeedsPath;
        [SerializeField]
        int mockPatientIndex = 0;
        [SerializeField]
        int mockStudyIndex = 0;
        [SerializeField]
        int mockSeriesIndex = 0;
        [TextArea]
        public string mockCasePath;
        public LeftOrRight mockLaterality = LeftOrRight.None;
        public short mockIsoSurfaceThreshold;

        SolverInput input;
        JobFile jobFile;

        List<ParsedLogEntry> analysisMessages;

        private string GetCaseID()
        {
            return currentImage.metadata.patientID;
        }

        private void Awake()
        {
            meshManager = new MeshManager();
            analyzedMeshesManager = new MeshManager();
            correctedMeshesManager = new MeshManager();

            string[] args = Environment.GetCommandLineArgs();

            // Each flag takes the next argument as its value and skips it. A flag given as the
            // last argument with no value throws IndexOutOfRangeException. Any other argument
            // whose extension matches the case file extension is taken as the case to open.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "+in":
                        argsInputPath = args[i + 1];
                        i++;
                        break;
                    case "+out":
                        argsOutputPath = args[i + 1];
                        i++;
                        break;
                    case "+hu":
                        isoSurfaceThreshold = short.Parse(args[i + 1]);
                        i++;
                        break;
                    case "+seeds":
                        argsSeedsFilePath = args[i + 1];
                        i++;
                        break;
                    case "+lat":
                        // Any value other than "Left", compared case-insensitively, is treated as
                        // Right.
                        bodyPartLaterality = args[i + 1].Equals("Left", StringComparison.CurrentCultureIgnoreCase) ? (int)LeftOrRight.Left : (int)LeftOrRight.Right;
                        i++;
                        break;
                    case "+patient":
                        argsPatientIndex = int.Parse(args[i + 1]);
                        i++;
                        break;
                    case "+study":
                        argsStudyIndex = int.Parse(args[i + 1]);
                        i++;
                        break;
                    case "+series":
                        argsSeriesIndex = int.Parse(args[i + 1]);
                        i++;
                        break;
                    default:
                        if (Path.GetExtension(args[i]) == caseFileExtension)
                            argsCasePath = args[i];
                        break;
                }
            }

            Application.wantsToQuit += OnQuit;

            mainView.LoadDicom += LoadDicom;
            mainView.RecreateMesh += RecreateMesh;
            mainView.SeedSet += EnableCaseSaving;
            mainView.DoSegmentation += RunSegmentationSeparately;
            mainView.RunSolver += QueryLaterality;
            mainView.StopSolver += StopSolver;
            mainView.LoadCase += LoadCase;

            resultsView.Enabled += UpdateSimulatedMeasurements;

            helpView.UploadReportFiles += UploadReportFiles;
            helpView.UploadImageForAnalysis += UploadImageForAnalysis;
            helpView.SaveSegmentedLabelmap += SaveSegmentedLabelmap;

            manualCorrectionView.updateMeshes += UpdateMeshesFromManualCorrection;
            manualCorrectionView.saveSegmentedSTLs += SaveSegmentedSTLs;
            osteotomyView.GetMeshes += UpdateOsteotomyMeshes;

            saveReportButton.onClick.AddListener(() => { SaveReport(); });
            saveCaseButton?.onClick.AddListener(() => { SaveCaseToFolder(); });

            saveReportButtonDisabler.SetActive(true);
            saveCaseButtonDisabler.SetActive(true);

            uiManager.SetStartupTabs(new ITabView[] { helpView, settingsView });

            deleteWorkingDirAfter = true;

            // Editor-only fallback: if no licenses have been loaded, every module is enabled.
            if (Application.isEditor && ProductManager.availableLicenses == null)
            {
                ProductManager.availableLicenses = new ProductName[] { ProductName.OrthoAnkle, ProductName.OrthoWrist, ProductName.Osteotomy };
                Debug.Log("Enabled all modules for developing");
            }
        }

        private void Start()
        {
            ProductManager.productName = productName;

            mainView.Initialize();
            resultsView.Initialize();
            manualCorrectionView.Initialize();
            osteotomyView.Initialize();
            helpView.Initialize();
            settingsView.Initialize();

            if (argsSeedsFilePath != null && ProductManager.isInternalBuild)
                useAutomatedWorkflow = true;

            if (ProductManager.useLimitedFeatures)
            {
                saveCaseButton.gameObject.SetActive(false);
                saveCaseButtonDisabler.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            }

            IntPtr myProcessWinHandle = FindWindow(null, executableName);
            SetWindowText(myProcessWinHandle, programName + " " + ProductManager.versionNumber + ProductManager.buildNumber);

            Screen.fullScreenMode = FullScreenMode.Windowed;
            // Command 3 maximizes the window. The window is switched to windowed mode first, so
            // the maximize applies to a normal window.
            ShowWindow(myProcessWinHandle, 3);

            exitProgramButton.onClick.AddListener(() =>
            {
                PopupUtility.OpenExitPopup(OnExitPopupClosed,
                    new bool[] { true, false },
                    new string[] { "Exit " + programName + "?", "All unsaved data will be lost" });
            });

            if (ProductManager.isCloudBuild || ProductManager.isInternalBuild)
            {
                sshConnection = new SshConnection(
                ProductManager.isInternalBuild ?
                    remoteBaseDirInternal :
                    remoteBaseDir,
                ProductManager.isInternalBuild ?
                    Path.Combine(remoteSolverDirInternal, solverName) :
                    ProductManager.isReleaseCandidate ?
                        Path.Combine(remoteSolverDir, ProductManager.versionNumber + ProductManager.solverSuffix + "RC", solverName) :
                        Path.Combine(remoteSolverDir, ProductManager.versionNumber + ProductManager.solverSuffix, solverName),
                Application.persistentDataPath,
                Application.dataPath);
            }

            if (Settings.RunDicomServerOnStartup)
            {
                DicomServer.DicomRequestProcessedCallback callback = (bool success, string pathToFolder) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnDicomReceived(success, pathToFolder));
                };
                dicomServer.RunDicomServer(callback);
            }

            StartCoroutine(DelayedInitialization());
        }

        private IEnumerator DelayedInitialization()
        {
            // Waiting one frame lets every view finish its Start before tabs are switched or a
            // case is loaded.
            yield return null;

            resultsView.SetVisible(false);
            uiManager.SetActiveTab(mainView);
            // The 3D tab, hidden until now, runs its Start (its regions) in the next frame; a case load clears them.
            yield return null;
            isRecreateMesh = false;
            if (argsCasePath != null && File.Exists(argsCasePath))
            {
                LoadCase(argsCasePath);
            }
            else if (ProductManager.isInternalBuild && argsInputPath != null)
            {
                PathUtility.CreateWorkingDirectory(DateTime.Now.ToString("yy-MM-dd-HH-mm-ss"));

                if (Path.GetExtension(argsInputPath) == ".dimage")
                {
                    MedicalImage<short> image = Reader.ReadImage(File.ReadAllBytes(argsInputPath));
                    OnReceiveImage(image);

                    // A laterality given with +lat wins. Otherwise it comes from the image
                    // metadata, where anything other than "L" counts as Right.
                    if (bodyPartLaterality == 0)
                        bodyPartLaterality = (image.metadata.laterality == "L" ? (int)LeftOrRight.Left : (int)LeftOrRight.Right);

                    yield break;
                }

                AutomaticPatientLoader loader = new AutomaticPatientLoader();
                loader.OnStatusChanged += () => { ThreadSyncUtility.Synchronize(() => StatusDisplay.SetStatus(loader.status)); };
                loader.StartLoading(argsInputPath, meshManager, OnReceivePatient, isoSurfaceThreshold, argsPatientIndex, argsStudyIndex, argsSeriesIndex);

            }
        }

        private void LoadCase(string casePath)
        {
            StatusDisplay.SetStatus("Loading analyzed case");
            ClearScene();
            new Thread(() =>
            {
                CaseUtility.Load(casePath, (image, caseData, messages, osteotomyData) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnCaseOpened(image, caseData, messages, osteotomyData));
                });
            }).Start();
        }

        private void LoadCase()
        {
            if (medicalDataBrowser.gameObject.activeInHierarchy)
            {
                medicalDataBrowser.gameObject.SetActive(false);
            }

            string casePath = Dialogs.SelectOpenPath(
                $"{programName} Case Files (*{caseFileExtension})|*{caseFileExtension}",
                "Load case");
            if (string.IsNullOrEmpty(casePath))
                return;

            StatusDisplay.SetStatus("Loading analyzed case");
            ClearScene();
            new Thread(() =>
            {
                CaseUtility.Load(casePath, (image, caseData, messages, osteotomyData) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnCaseOpened(image, caseData, messages, osteotomyData));
                });
            }).Start();
        }

        private void LoadDicom()
        {
            medicalDataBrowser.Run((MedicalImage<short> image) =>
            {
                ThreadSyncUtility.Synchronize(() => OnReceiveImage(image));
            }, (bool isDecompressingImage) =>
            {
                OnDicomLoading(isDecompressingImage);
            });
        }

        private void RecreateMesh(short hu)
        {
            mainView.ResetPatientMesh();
            isRecreateMesh = true;
            if (analyzedImage != null)
                mainView.OnAnalysisBasisChanged(true);
            // The mesh is rebuilt only when the HU threshold actually changes. The view reset
            // above happens either way.
            if (hu != currentImage.meshHU)
            {
                StatusDisplay.SetStatus("Generating 3D model");
                meshManager.DestroyMesh("Patient Mesh");
                StartCoroutine(DelayedMarchingCubesRun(hu));
            }
        }

        private IEnumerator DelayedMarchingCubesRun(short hu)
        {
            // Yielding one frame lets the "Generating 3D model" status draw before the blocking
            // meshing on the main thread.
            yield return null;

            isoSurfaceThreshold = hu;
            currentImage.meshHU = isoSurfaceThreshold;

            float boneNoiseVolumeThreshold = 5.0f;
            CommonAlgorithms.RemoveNoise(currentImage, isoSurfaceThreshold, boneNoiseVolumeThreshold);
            
            MeshData meshData = CommonAlgorithms.MarchingCubes(currentImage, isoSurfaceThreshold);
            meshData.name = "Patient Mesh";

            ThreadSyncUtility.Synchronize(() =>
            {
                Mesh mesh = meshManager.CreateMesh(meshData);
                OnReceivePatient(mesh, currentImage);
            });
        }

        private void EnableCaseSaving(bool areSeedPointsSet)
        {
            if (areSeedPointsSet)
            {
                saveCaseButtonDisabler.SetActive(false);
            }
            else if (analyzedImage == null)
            {
                saveCaseButtonDisabler.SetActive(true);
            }
        }

        private void RunSegmentationSeparately()
        {
            if (analyzedImage != null)
            {
                mainView.OnAnalysisBasisChanged(true);
            }
            StatusDisplay.SetStatus("Segmenting 3D model");
            RunSegmentation(true, false);
        }

        private void RunSegmentation(bool showResults, bool runSolver)
        {
            mainView.ResetSegmentationControls();
            Mesh sourceMesh = meshManager.GetMesh("Patient Mesh");

            int[] triangles = sourceMesh.triangles;
            Vector3[] vertices = sourceMesh.vertices;

            int[] seeds = mainView.GetPatientSegmentation().GetRegions();
            bool[] domain = mainView.GetPatientSegmentation().GetDomain();

            new Thread(() =>
            {
                RandomWalks.Run(triangles, vertices, seeds, domain,
                (int[] regions) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnSegmentationComplete(regions, showResults, runSolver));
                });
            }).Start();
        }

        private void QueryLaterality()
        {
            // Status text is used as the run-state flag. These strings must match the ones set in
            // RunSolver, OnLateralityVerified and OnSegmentationComplete.
            if (StatusDisplay.GetStatus(0).StartsWith("Running analyzer") || 
                StatusDisplay.GetStatus(0) == "Segmenting 3D model")
            {
                NotificationUtility.IssueInformation("RunningAnalyzer");
                return;
            }

            LeftOrRight laterality = GetBodyPartLateralityFromDicom();
            if (laterality == LeftOrRight.Left)
            {
                PopupUtility.OpenLateralityPopup(OnLateralityVerified,
                    new bool[] { true, false },
                    new string[] { "Please verify body part laterality", $"Laterality in DICOM metadata: Left" });
                return;
            }
            else if (laterality == LeftOrRight.Right)
            {
                PopupUtility.OpenLateralityPopup(OnLateralityVerified,
                    new bool[] { false, true },
                    new string[] { "Please verify body part laterality", $"Laterality in DICOM metadata: Right" });
                return;
            }
            // When the DICOM metadata has no usable laterality, neither side is preselected in the
            // popup.
            PopupUtility.OpenLateralityPopup(OnLateralityVerified,
                new bool[] { false, false },
                new string[] { "Please verify body part laterality", $"Laterality in DICOM metadata: n/a" });
        }

        private void OnLateralityVerified(LeftOrRight laterality)
        {
            bodyPartLaterality = (int)laterality;

            if (ProductManager.isCloudBuild)
            {
                StatusDisplay.SetStatus("Starting analyzer");
                StartCoroutine(RunSolver());
            }
            else
            {
                StatusDisplay.SetStatus("Segmenting 3D model");
                RunSegmentation(false, true);
            }
        }

        private IEnumerator RunSolver()
        {
            yield return null;

            bool runRemoteCase = ProductManager.isCloudBuild;

            saveReportButtonDisabler.SetActive(true);
            saveCaseButtonDisabler.SetActive(true);

            // This wipes the previous working directory, and in cloud builds also the remote copy,
            // so a new run never reads stale results.
            ResetWorkingDirectory();
            string workingDirectory = PathUtility.GetLocalWorkingDirectory();
            // The local solver reads the segmented patient mesh from targetMeshes.dmesh. Remote
            // runs send only the image, and GetSolverInput leaves targetMeshes empty for them.
            if (!runRemoteCase)
                MeshUtility.WritePatientMeshToDMesh(meshManager.GetMesh("Patient Mesh"), mainView.GetPatientSegmentation().GetRegions(), workingDirectory + "/targetMeshes.dmesh", bodyPartLaterality);

            DMeshObject imageObject = currentImage.ToDMeshObject(mainView.GetPatientSegmentation().GetSeedCoords(), bodyPartLaterality);
            byte[] imageBytes = DMeshConvert.ToByteArray(imageObject);

            if (runRemoteCase)
            {
                var compressed = imageBytes.CompressBytes();
                File.WriteAllBytes(workingDirectory + "/image.lz4", compressed);
                // The uncompressed size is kept because LZ4 decoding needs it later. It is stored
                // on the image and also written into the solver input.
                currentImage.uncompressedImageSize = imageBytes.Length;
            }
            else
            {
                File.WriteAllBytes(workingDirectory + "/image.dimage", imageBytes);
            }

            input = GetSolverInput();
			input.caseID = GetCaseID();
			input.timestamp = PathUtility.Timestamp;
            input.uncompressedImageSize = runRemoteCase ? imageBytes.Length : -1;

            jobFile = new JobFile
            {
                product = ProductManager.productName.ToString(),
                pathToSolverExe = sshConnection?.remoteSolverPath,
                pathToCaseFolder = PathUtility.GetCustomerLinuxCaseNetworkFolder(),
                pathToSolverInfo = "solverInput.json",
                pathToImage = "image.lz4",
                hwId = ProductManager.customerID,
                additionalArgs = new List<string>()
            };

			string solverInputFilePath = PathUtility.GetSolverInputFilePath();
			string inputText = SolverInput.ToJsonFormat(input);
			File.WriteAllText(solverInputFilePath, inputText);
			string jobText = JobFile.ToJsonFormat(jobFile);
			File.WriteAllText(PathUtility.GetJobFilePath(), jobText);

			if (runRemoteCase)
            {
                StatusDisplay.SetStatus("Uploading files");
                RunSegmentation(false, false);
                UploadCaseFiles();
            }
            else
            {
                StatusDisplay.SetStatus("Running analyzer");
                RunLocalSolver();
            }
        }

        private void RunLocalSolver()
        {
            localSolver = new LocalStandaloneSolver();
            localSolver.Run(input,
                (bool success, bool terminated, List<string> messages) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnSolverComplete(success, terminated, messages));
                },
                (bool success, bool terminated) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnVolumeMeshingComplete(success, terminated));
                },
                (string status) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnSolverStatusUpdated(status));
                },
                ProductManager.isInternalBuild && !useAutomatedWorkflow, null, null);

            mainView.SetAnalyzerButtonState(isRunning: true, isStoppable: true);
        }

        private void StopSolver()
        {
            saveCaseButtonDisabler.SetActive(false);

            if (ProductManager.isCloudBuild)
            {
                SshConnection.TerminateComputations();
            }
            else
            {
                localSolver.Stop();
            }
        }

        private void UploadCaseFiles()
        {
			string workingDirectory = PathUtility.GetLocalWorkingDirectory();
			string bonelogicDirectory = PathUtility.GetCustomerLinuxCaseFolder();
			string[] filesToUpload = new string[] {
                Path.Combine(workingDirectory, "solverInput.json"),
                Path.Combine(workingDirectory, "image.lz4")
            };

            sshConnection.UploadFiles(filesToUpload, bonelogicDirectory,
                (bool uploadSuccess, string uploadMessage) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnUploadComplete(uploadSuccess, uploadMessage));
                },
                (int progress) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnUploadProgress(progress));
                });
            remoteDataDeleted = false;
        }

        private void OnUploadComplete(bool uploadSuccess, string uploadMessage)
        {
            if (uploadSuccess)
            {
                Debug.Log("Upload complete");
                StatusDisplay.SetStatus("Running analyzer");

                var remoteSolver = new RemoteStandaloneSolver();
                remoteSolver.Run(input, (bool success, bool terminated, List<string> messages) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnSolverComplete(success, terminated, messages));
                },
                (bool success, bool terminated) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnVolumeMeshingComplete(success, terminated));
                },
                (string status) =>
                {
                    ThreadSyncUtility.Synchronize(() => OnSolverStatusUpdated(status));
                },
                ProductManager.isInternalBuild, sshConnection, () =>
                {
                    ThreadSyncUtility.Synchronize(OnDownloadStarted);
                });
                mainView.SetAnalyzerButtonState(isRunning: true, isStoppable: true);
            }
            else
            {
                NotificationUtility.IssueInformation(uploadMessage);
                StatusDisplay.SetStatus(null);
                mainView.SetAnalyzerButtonState(isRunning: false, isStoppable: false);
            }
        }

        private void OnUploadProgress(int progress)
        {
            if (progress < 0 || progress >= 100)
            {
                StatusDisplay.SetStatus(null);
            }
            else
            {
                StatusDisplay.SetStatus($"Upload progress {progress.ToString()}%", forcePopup: false);
            }
        }

        private void OnReceiveImage(MedicalImage<short> image)
        {
            if (image == null)
            {
                StatusDisplay.SetStatus(null);
                NotificationUtility.IssueInformation("DecoderFail");
                return;
            }

            if (image.isDistorted)
            {
                StatusDisplay.SetStatus(null);
                NotificationUtility.IssueError("UnsuitableDICOM");
                NotificationUtility.IssueInformation("DistortedSeries");
                return;
            }

            if (image.voxelSize.x > medicalDataBrowser.recommendedVoxelSize.x ||
                image.voxelSize.y > medicalDataBrowser.recommendedVoxelSize.y)
                NotificationUtility.IssueWarning("PixelSpacing", medicalDataBrowser.recommendedVoxelSize.x.ToString());
            if (image.voxelSize.z > medicalDataBrowser.recommendedVoxelSize.z)
                NotificationUtility.IssueWarning("SliceSpacing", medicalDataBrowser.recommendedVoxelSize.z.ToString());

            StatusDisplay.SetStatus("Generating 3D model");

            analyzedImage = null;
            mainView.OnAnalysisBasisChanged(false);

            // In automated runs the threshold from +hu is kept. Otherwise the browser's default HU
            // is used.
            if (!useAutomatedWorkflow) isoSurfaceThreshold = medicalDataBrowser.defaultHU;
            image.meshHU = isoSurfaceThreshold;

            float boneNoiseVolumeThreshold = 5.0f;
            isRecreateMesh = false;
            new Thread(() =>
            {
                const float resampleDimension = 0.4f;
                // An image is resampled when any voxel edge is below 0.4 mm. isResampled stops an
                // image from being resampled twice.
                if (image.voxelSize.x < resampleDimension ||
                    image.voxelSize.y < resampleDimension ||
                    image.voxelSize.z < resampleDimension)
                {
                    if (!image.isResampled)
                    {
                        ThreadSyncUtility.Synchronize(() => StatusDisplay.SetStatus("Resampling image"));
                        CommonAlgorithms.ResampleImage(image);
                        image.isResampled = true;
                    }
                }
                CommonAlgorithms.RemoveNoise(image, isoSurfaceThreshold, boneNoiseVolumeThreshold);

                MeshData meshData = CommonAlgorithms.MarchingCubes(image, isoSurfaceThreshold);
                meshData.name = "Patient Mesh";


                ThreadSyncUtility.Synchronize(() =>
                {
                    Mesh mesh = meshManager.CreateMesh(meshData);
                    OnReceivePatient(mesh, image);
                });
            }).Start();
        }

        private void OnReceivePatient(Mesh mesh, MedicalImage<short> image)
        {
            StatusDisplay.SetStatus(null);

            currentImage = image;
            // Automated runs keep the laterality that was set earlier. Interactive loads read it
            // from the DICOM metadata.
            bodyPartLaterality = useAutomatedWorkflow ? bodyPartLaterality : (int)GetBodyPartLateralityFromDicom();

            mesh.RecalculateNormals();
            Quaternion imageRotation = Quaternion.LookRotation(Vector3.right, Vector3.forward);

            if (useAutomatedWorkflow)
            {
                // Automated seeding must wait until triangle adjacency is built. The handler is
                // kept in a field so it can unsubscribe itself.
                triangleAdjacencyHandler = () => ThreadSyncUtility.Synchronize(SetAutomationSegmentationSeedPoints);
                mainView.GetPatientSegmentation().TriangleAdjacencyBuilt += triangleAdjacencyHandler;
            }

            mainView.SetPatient(mesh, image, imageRotation);
            mainView.InitializeHelperLaterality((LeftOrRight)this.bodyPartLaterality);
            mainView.SetVisible(true);

            medicalImageDrawer.Build(image, () => { OnMedicalImageDrawerBuilt(); }, OnDicomBoundsCalculated);
            resultsView.SetCameraBoundsAndTransform(image.GetBounds(), imageRotation);
            resultsView.SetProjectionBounds(image.GetBounds());
            osteotomyView.SetCameraBoundsAndTransform(image.GetBounds(), imageRotation);
            // When the mesh is only being recreated, an existing correction label map is kept so
            // the user's edits are not overwritten.
            if (!isRecreateMesh)
            {
                manualCorrectionView.SetImageData(image);
                manualCorrectionView.SetPatientMesh(mesh, image, imageRotation);
                manualCorrectionView.SetCameraBoundsAndTransform(image.GetBounds(), imageRotation);
                manualCorrectionView.SetPlanes();
            }
            else
            {
                if (manualCorrectionView.annotationLabelMap == null)
                {
                    manualCorrectionView.SetImageData(image);
                    manualCorrectionView.SetPatientMesh(mesh, image, imageRotation);
                    manualCorrectionView.SetCameraBoundsAndTransform(image.GetBounds(), imageRotation);
                    manualCorrectionView.SetPlanes();
                }
            }

            uiManager.SetActiveTab(mainView);
            uiManager.ActivateTab(manualCorrectionView);
        }

        private void OnMedicalImageDrawerBuilt(short[] labelMap = null)
        {
            mainView.SetSlicePlaneDrawer(medicalImageDrawer);
            resultsView.SetRoentgenProjectionDrawer(medicalImageDrawer);
            if (labelMap != null)
                medicalImageDrawer.BuildRoentgenDrawer(analyzedImage, labelMap: labelMap);
        }

        private void OnDicomBoundsCalculated(short minHU, short maxHU)
        {
            mainView.OnDicomBoundsCalculated(minHU, maxHU);
            resultsView.SetProjectionControlsBounds(minHU, maxHU);
            manualCorrectionView.OnDicomBoundsCalculated(minHU, maxHU);
        }

        private void OnSegmentationComplete(int[] regions, bool showResults, bool runSolver)
        {
            this.mainView.OnSegmentationComplete(regions, showResults);

            if (StatusDisplay.GetStatus(0) == "Segmenting 3D model")
                StatusDisplay.SetStatus(null);

            if (runSolver)
            {
                StatusDisplay.SetStatus("Starting analyzer");
                StartCoroutine(RunSolver());
            }
        }

        private void OnSolverStatusUpdated(string status)
        {
            if (!string.IsNullOrEmpty(status))
            {
				if (status.Equals("Disconnected"))
				{
					StatusDisplay.SetStatus("Connection interrupted\n Reconnecting...", forcePopup: false);
                    return;
                }

                StatusDisplay.SetStatus($"Running analyzer {status}%", forcePopup: false);
            }
        }

		private void OnDownloadStarted()
		{
			StatusDisplay.SetStatus($"Downloading results");
		}

		private void OnSolverComplete(bool success, bool terminated, List<string> solverMessages = null)
        {
            mainView.SetAnalyzerButtonState(isRunning: false, isStoppable: false);
			if (success)
            {
                StatusDisplay.SetStatus("Setting up virtual osteotomy");
                analyzedImage = currentImage;

				string outputFilePath = PathUtility.GetLocalWorkingDirectory() + "/resultMeshes/resultMeshes.dmesh";
				DMesh.Mesh[] analyzedMeshes = Reader.ReadMeshes(outputFilePath);
				DMesh.Axis[] axesArray = Reader.ReadAxes(outputFilePath);
                // With internalOnlyLandmarks set, landmarks are read only in internal builds and
                // are null otherwise. Without it they are always read.
                Dictionary<string, int[]> landmarksDictionary = internalOnlyLandmarks ? 
                (ProductManager.isInternalBuild ? Reader.ReadLandmarks(outputFilePath) : null) : 
                Reader.ReadLandmarks(outputFilePath);
                DMesh.Point[] pointsArray = Reader.ReadPoints(outputFilePath);
                Dictionary<string, string> jsonFiles = Reader.ReadJsonFiles(PathUtility.GetLocalWorkingDirectory() + "/jsonFiles.dmesh");

                Dictionary<int, string> labelDictionary = Reader.ReadIndexNameMap(PathUtility.GetLocalWorkingDirectory() + "/labels.dimage");
                short[] labelMap = Reader.ReadLabelMap(PathUtility.GetLocalWorkingDirectory() + "/labels.dimage");

                if (Reader.ReadBoundingBox(outputFilePath, out (Vector3 min, Vector3 max) boundsValues))
                {
                    // The bounding box is stored in the solver's handedness, so both corners are
                    // flipped into Unity space before use.
                    boundsValues.min.FlipHandednessXY();
                    boundsValues.max.FlipHandednessXY();
                    resultsView.SetProjectionBounds(boundsValues.min, boundsValues.max);
                }

                analyzedDMeshMeshes = analyzedMeshes;

                Mesh[] resultMeshes = new Mesh[analyzedMeshes.Length];
				for (int i = 0; i < analyzedMeshes.Length; i++)
				{
					resultMeshes[i] = analyzedMeshes[i].ToUnityMesh();
				}
				analyzedMeshesManager.DestroyAllMeshes();
                bool showRemovedMetal = mainView.ShowRemovedMetal;
                for (int i = 0; i < resultMeshes.Length; i++)
                {
                    // Meshes named "Metal..." are dropped unless metal display is on. This is a
                    // case-insensitive prefix test, unlike the case-sensitive Contains("Metal")
                    // used when comparing corrected meshes.
                    if (!resultMeshes[i].name.StartsWith("Metal", StringComparison.InvariantCultureIgnoreCase) || showRemovedMetal)
                        analyzedMeshesManager.SetMesh(resultMeshes[i]);
                }
                correctedMeshesManager.DestroyAllMeshes();
                mainView.DisableCorrectedMeshesUI();

                Axis[] measurementAxes = new Axis[axesArray.Length];
                for (int i = 0; i < axesArray.Length; i++)
                {
                    measurementAxes[i] = axesArray[i].ToAxis();
                }
                Point[] measurementPoints = new Point[pointsArray.Length];
                for (int i = 0; i < pointsArray.Length; i++)
                {
                    measurementPoints[i] = pointsArray[i].ToPoint();
                }

                // Each shown mesh gets two slots. Slot 0 holds per-vertex HU values and slot 1 holds
                // "normal distance". A slot stays null when the solver wrote no such field. Each
                // mesh's fields are found by name, as the metal meshes filtered out above are not
                // shown, so the indices of the two lists differ.
                Mesh[] shownMeshes = analyzedMeshesManager.GetAllMeshes();
                var distanceMaps = new float[shownMeshes.Length][][];
                for (int i = 0; i < shownMeshes.Length; i++)
                {
                    DMesh.Mesh analyzedMesh = Array.Find(analyzedMeshes, mesh => mesh.name == shownMeshes[i].name);
                    distanceMaps[i] = new float[2][];
                    if (analyzedMesh.vertexFields.TryGetValue("huValues", out var huValues))
                        distanceMaps[i][0] = huValues;
                    if (analyzedMesh.vertexFields.TryGetValue("normal distance", out var normalValues))
                        distanceMaps[i][1] = normalValues;
                }

                ReadResults(measurementAxes, measurementPoints, jsonFiles);

                if (labelMap != null)
                {
                    medicalImageDrawer.BuildRoentgenDrawer(analyzedImage, labelMap: labelMap);
                    resultsView.EnableSelectiveProjectionType();
                }

                mainView.OnSolverComplete();
                mainView.SetAnalyzedObjects(shownMeshes, distanceMaps, measurementAxes, landmarksDictionary, measurementPoints);
                uiManager.SetActiveTab(resultsView);

                if (ProductManager.availableLicenses.Contains(ProductName.Osteotomy))
                {
                    // This throws a KeyNotFoundException if the solver output has no options.json
                    // entry.
                    optionsPtr = DMeshLibrary.NewOptionsFromString(jsonFiles["options.json"]);

                    if (labelMap != null)
                    {
                        var annotation = BuildLabelMapAnnotation(labelMap, PathUtility.GetLocalWorkingDirectory(), analyzedImage);
                        annotation.labelDictionary = labelDictionary;
                        manualCorrectionView.SetImageAndLabelMapData(annotation, analyzedImage);
                        manualCorrectionView.annotationLabelMap.optionsPtr = optionsPtr;
                    }

                    osteotomyView.SetupMeshes(analyzedMeshes, axesArray, pointsArray, analyzedImage, jsonFiles, bodyPart, (LeftOrRight)bodyPartLaterality);
                }
                else
                {
                    manualCorrectionView.SetImageData(analyzedImage);
                }

                manualCorrectionView.SetAnalyzedMeshesAndAxes(analyzedMeshesManager.GetAllMeshes(), measurementAxes, measurementPoints);
                manualCorrectionView.SetPlanes();
                uiManager.ActivateTab(manualCorrectionView);

                if (useAutomatedWorkflow && argsOutputPath != null)
                {
                    SaveReportToFolder(argsOutputPath);
                    Directory.CreateDirectory(Path.Combine(argsOutputPath, "resultMeshes"));

                    // Only files prefixed with F_ or TF_ are copied, together with the combined
                    // result file and the solver log, before the automated run quits.
                    foreach (string dirPath in Directory.EnumerateFiles(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "resultMeshes")))
                    {
                        string file_name = Path.GetFileName(dirPath);
                        if (file_name.StartsWith("F_") || file_name.StartsWith("TF_"))
                            File.Copy(dirPath, Path.Combine(argsOutputPath, "resultMeshes", file_name), true);
                    }
                    File.Copy(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "resultMeshes/resultMeshes.dmesh"), Path.Combine(argsOutputPath, "resultMeshes/resultMeshes.dmesh"), true);
                    File.Copy(PathUtility.GetSolverLogPath(), Path.Combine(argsOutputPath, "solver_log.txt"), true);
                    Application.Quit();
                }
                else
                {
                    // Cloud runs pass the log lines back through the callback, while local runs
                    // write them to the solver log file, so each source is parsed differently.
                    List<ParsedLogEntry> outputLog = ProductManager.isCloudBuild ? SolverLogParser.CreateParsedLog(solverMessages) : SolverLogParser.CreateParsedLog(PathUtility.GetSolverLogPath());
                    analysisMessages = SolverLogParser.FilterParsedLog(outputLog, new List<MessageType> { MessageType.Warning, MessageType.Error });
                    mainView.GetAnalysisMessageViewer().SetMessageCounts(analysisMessages);
                    PopupUtility.OpenSolverLogPopup(analysisMessages);

                    if (ProductManager.useLimitedFeatures)
                    {
                        // In limited-feature builds the raw result file is deleted after it has
                        // been loaded, so it is not left in the working directory.
                        File.Delete(outputFilePath);
                    }
                }

                saveReportButtonDisabler.SetActive(false);
                saveCaseButtonDisabler.SetActive(false);
            }
            else if (terminated)
            {
                StatusDisplay.SetStatus(null);
            }
            else
            {
                StatusDisplay.SetStatus(null);
                NotificationUtility.IssueError("AnalysisFail");
                if (useAutomatedWorkflow && argsOutputPath != null)
                {
                    Utilities.DebugUtility.SaveFolder(PathUtility.GetLocalWorkingDirectory(), argsOutputPath);
                    Application.Quit();
                }
            }
        }

        private void OnVolumeMeshingComplete(bool success, bool terminated)
        {
            StatusDisplay.SetStatus(null);
            if (success && ProductManager.availableLicenses.Contains(ProductName.Osteotomy))
            {
                string volumeMeshPath = PathUtility.GetLocalWorkingDirectory() + "/resultMeshes/volumeMeshes.dmesh";
                var analyzedVolumeMeshes = Reader.ReadVolumeMeshes(volumeMeshPath);
                analyzedVolumeDMeshes = analyzedVolumeMeshes;
                osteotomyView.SetupVolumeMeshes(analyzedVolumeMeshes);
                osteotomyView.SetupAnalysisData(measurements, analysisTemplates, analysisTemplateNames);

                resultsView.SetSimulatedMeasurements(osteotomyView.GetMeasurementValues());
                uiManager.ActivateTab(osteotomyView);
            }
        }

        private void ReadResults(Axis[] measurementAxes, Point[] measurementPoints, Dictionary<string, string> jsonFiles)
        {
            // Analyses are added only when jsonFiles is non-empty. Otherwise analyses stays empty
            // and analysisTemplates keeps null entries.
            analyses = new List<Analysis>(analysisTemplateNames.Length);

            analysisTemplates = new AnalysisTemplate[analysisTemplateNames.Length];
            measurements = Reader.ReadMeasurements(PathUtility.GetLocalWorkingDirectory() + "/resultMeshes/resultMeshes.dmesh");

            resultsView.Clear();
            resultsView.SetAnalyzedMeshesAndAxes(analyzedMeshesManager.GetAllMeshes(), measurementAxes, measurementPoints);

            if(jsonFiles != null && jsonFiles.Count > 0)
            {
                for (int i = 0; i < analysisTemplateNames.Length; i++)
                {
                    AnalysisTemplate analysisTemplate =
                        AnalysisTemplate.Deserialize(jsonFiles[analysisTemplateNames[i]]);
                    Analysis analysis = Analysis.FromTemplate(analysisTemplate, measurements, measurementAxes, measurementPoints);
                    resultsView.ParseAndDisplayAnalyses(analysis);
                    analyses.Add(analysis);
                    analysisTemplates[i] = analysisTemplate;
                }
            }
            
            string projectionTemplateText = File.ReadAllText(Path.Combine(UnityEngine.Application.dataPath, projectionTemplatePath));
            ProjectionTemplate projectionTemplate = ProjectionTemplate.Deserialize(projectionTemplateText);
            RoentgenProjection roentgenProjection = RoentgenProjection.FromTemplate(projectionTemplate, measurementAxes);
            resultsView.ParseAndListProjections(roentgenProjection);
			resultsView.ResetRoentgenProjection();
        }

        private void UpdateSimulatedMeasurements()
        {
            bool anyOsteotomyStarted = osteotomyView.IsAnyOsteotomyStarted();
            resultsView.UpdateSimulatedMeasurements(anyOsteotomyStarted);
        }

        private void OnCaseSaved(bool success, string message)
        {
            StatusDisplay.SetStatus(null);
            if (success)
                NotificationUtility.IssueInformation("CaseSaveSuccess");
            else
                NotificationUtility.IssueInformation(message);
        }

        private void OnCaseOpened(MedicalImage<short> image, CaseDataJsonTemplate.Data caseData, List<ParsedLogEntry> analysisMessages, OsteotomyData[] osteotomyData)
        {
            this.analysisMessages = analysisMessages;

            string workingDirectory = PathUtility.GetLocalWorkingDirectory();
            string outputFilePath = workingDirectory + "/resultMeshes/resultMeshes.dmesh";
            string correctedFilePath = workingDirectory + "/correctedMeshes.dmesh";
            string volumeFilePath = workingDirectory + "/resultMeshes/volumeMeshes.dmesh";
            string jsonFilePath = workingDirectory + "/jsonFiles.dmesh";
       		if (File.Exists(outputFilePath))
            {
                analyzedDMeshMeshes = Reader.ReadMeshes(outputFilePath);
				analyzedVolumeDMeshes = Reader.ReadVolumeMeshes(volumeFilePath);
				correctedDMeshMeshes = Reader.ReadMeshes(correctedFilePath);
				DMesh.Axis[] axesArray = Reader.ReadAxes(outputFilePath);
                Dictionary<string, int[]> landmarksDictionary = internalOnlyLandmarks ? 
                (ProductManager.isInternalBuild ? Reader.ReadLandmarks(outputFilePath) : null) : 
                Reader.ReadLandmarks(outputFilePath);
                DMesh.Point[] pointsArray = Reader.ReadPoints(outputFilePath);
                Dictionary<string, string> jsonFiles = Reader.ReadJsonFiles(jsonFilePath);

                short[] labelMap = Reader.ReadLabelMap(workingDirectory + "/labels.dimage");
                short[] correctedLabelMap = Reader.ReadLabelMap(workingDirectory + "/correctedLabels.dimage");
                Dictionary<int, string> labelDictionary = Reader.ReadIndexNameMap(workingDirectory + "/labels.dimage");

                // When the case has no stored bounding box, OnCaseLoaded falls back to the image
                // bounds for the projection.
                bool hasBoundingBox = Reader.ReadBoundingBox(outputFilePath, out (Vector3 min, Vector3 max) boundsValues);
                if (hasBoundingBox)
                {
                    boundsValues.min.FlipHandednessXY();
                    boundsValues.max.FlipHandednessXY();
                    resultsView.SetProjectionBounds(boundsValues.min, boundsValues.max);
                }

                if (jsonFiles == null)
                {
                    NotificationUtility.IssueInformation("CaseOutdated");
                }
                else
                {
                    optionsPtr = DMeshLibrary.NewOptionsFromString(jsonFiles["options.json"]);
                }

                Mesh[] resultMeshes = new Mesh[analyzedDMeshMeshes.Length];
				for (int i = 0; i < analyzedDMeshMeshes.Length; i++)
				{
					resultMeshes[i] = analyzedDMeshMeshes[i].ToUnityMesh();
				}

                Axis[] measurementAxes = new Axis[axesArray.Length];
                for (int i = 0; i < axesArray.Length; i++)
                {
                    measurementAxes[i] = axesArray[i].ToAxis();
                }

                Point[] measurementPoints = new Point[pointsArray.Length];
                for (int i = 0; i < pointsArray.Length; i++)
                {
                    measurementPoints[i] = pointsArray[i].ToPoint();
                }

                analyzedMeshesManager.DestroyAllMeshes();
                for (int i = 0; i < resultMeshes.Length; i++)
                {
                    analyzedMeshesManager.SetMesh(resultMeshes[i]);
                }

                var distanceMaps = new float[analyzedDMeshMeshes.Length][][];
                for (int i = 0; i < analyzedDMeshMeshes.Length; i++)
                {
                    distanceMaps[i] = new float[2][];
                    if (analyzedDMeshMeshes[i].vertexFields.TryGetValue("huValues", out var huValues))
                        distanceMaps[i][0] = huValues;
                    if (analyzedDMeshMeshes[i].vertexFields.TryGetValue("normal distance", out var normalValues))
                        distanceMaps[i][1] = normalValues;
                }

                if (correctedDMeshMeshes != null)
                {
					Mesh[] correctedMeshes = new Mesh[correctedDMeshMeshes.Length];
					for (int i = 0; i < correctedDMeshMeshes.Length; i++)
					{
						correctedMeshes[i] = correctedDMeshMeshes[i].ToUnityMesh();
					}
					correctedMeshesManager.DestroyAllMeshes();
                    for (int i = 0; i < correctedMeshes.Length; i++)
                    {
                        correctedMeshesManager.SetMesh(correctedMeshes[i]);
                    }

                    if (correctedMeshes.Length > 0)
                    {
                        SetCorrectedMeshesToMainView(correctedMeshesManager.GetAllMeshes());
                        SetCorrectedMeshesToManualCorrectionView(correctedMeshesManager.GetAllMeshes());
                    }
                }

                ReadResults(measurementAxes, measurementPoints, jsonFiles);

                if (labelMap != null)
                {
                    resultsView.EnableSelectiveProjectionType();
                }

                if (ProductManager.availableLicenses.Contains(ProductName.Osteotomy))
                {
                    if (labelMap != null)
                    {
                        // A saved correction label map takes precedence over the solver's original
                        // label map.
                        var annotation = correctedLabelMap != null ? BuildLabelMapAnnotation(correctedLabelMap, PathUtility.GetLocalWorkingDirectory(), image) : BuildLabelMapAnnotation(labelMap, PathUtility.GetLocalWorkingDirectory(), image);
                        annotation.labelDictionary = labelDictionary;
                        manualCorrectionView.SetImageAndLabelMapData(annotation, image);

                        manualCorrectionView.annotationLabelMap.optionsPtr = optionsPtr;

                        if (caseData.editedIndexes != null)
						{
							manualCorrectionView.annotationLabelMap.editedIndexes = caseData.editedIndexes.OfType<int>().ToList();
						}
					}
                    else
                    {
                        manualCorrectionView.SetImageData(image);
                    }

                    if (analyzedVolumeDMeshes != null)
                    {
                        bodyPartLaterality = caseData.analyzedLaterality;
                        DMesh.Mesh[] analyzedMeshes = analyzedDMeshMeshes;
                        DMesh.VolumeMesh[] analyzedVolumeMeshes = analyzedVolumeDMeshes;
                        osteotomyView.SetupMeshes(analyzedMeshes, axesArray, pointsArray, image, jsonFiles, bodyPart, (LeftOrRight)bodyPartLaterality);
                        osteotomyView.SetupVolumeMeshes(analyzedVolumeMeshes);
                        osteotomyView.SetupAnalysisData(measurements, analysisTemplates, analysisTemplateNames);
                        if (osteotomyData != null)
                            osteotomyView.SetupOsteotomyData(osteotomyData);

                        resultsView.SetSimulatedMeasurements(osteotomyView.GetMeasurementValues());
                        uiManager.ActivateTab(osteotomyView);
                    }
                }
                else
                {
                    manualCorrectionView.SetImageData(image);
                }

                mainView.SetAnalyzedObjects(resultMeshes, distanceMaps, measurementAxes, landmarksDictionary, measurementPoints);
                manualCorrectionView.SetAnalyzedMeshesAndAxes(resultMeshes, measurementAxes, measurementPoints);

                // The patient mesh is not saved with the case. It is rebuilt from the image at the
                // HU it was last meshed with.
                new Thread(() =>
                {
                    float boneNoiseVolumeThreshold = 5.0f;

                    CommonAlgorithms.RemoveNoise(image, image.meshHU, boneNoiseVolumeThreshold);
                    MeshData meshData = CommonAlgorithms.MarchingCubes(image, image.meshHU);
                    meshData.name = "Patient Mesh";

                    ThreadSyncUtility.Synchronize(() =>
                    {
                        Mesh mesh = meshManager.CreateMesh(meshData);
                        OnCaseLoaded(image, mesh, !hasBoundingBox, labelMap);
                    });
                }).Start();
            }
            else
            {
                mainView.GetAnalysisMessageViewer().SetMessageCounts(analysisMessages);
                new Thread(() =>
                {
                    float boneNoiseVolumeThreshold = 5.0f;
                    CommonAlgorithms.RemoveNoise(image, image.meshHU, boneNoiseVolumeThreshold);

                    MeshData meshData = CommonAlgorithms.MarchingCubes(image, image.meshHU);
                    meshData.name = "Patient Mesh";

                    ThreadSyncUtility.Synchronize(() =>
                    {
                        Mesh mesh = meshManager.CreateMesh(meshData);
                        OnImageLoaded(image, mesh);
                    });
                }).Start();
            }
        }
        private void OnCaseLoaded(MedicalImage<short> image, Mesh patientMesh, bool useImageBounds, short[] labelMap)
        {
            currentImage = image;
            analyzedImage = image;

            patientMesh.RecalculateNormals();
            Quaternion imageRotation = Quaternion.LookRotation(Vector3.right, Vector3.forward);

            saveReportButtonDisabler.SetActive(false);
            saveCaseButtonDisabler.SetActive(false);

            triangleAdjacencyHandler = () => ThreadSyncUtility.Synchronize(SetPatientMeshSegmentationSeedPoints);
            mainView.GetPatientSegmentation().TriangleAdjacencyBuilt += triangleAdjacencyHandler;

            mainView.InitializeHelperLaterality((LeftOrRight)this.bodyPartLaterality);
            mainView.SetPatient(patientMesh, image, imageRotation);
            mainView.OnSolverComplete();
            mainView.SetVisible(true);

            resultsView.SetCameraBoundsAndTransform(image.GetBounds(), imageRotation);
            osteotomyView.SetCameraBoundsAndTransform(image.GetBounds(), imageRotation);
            manualCorrectionView.SetCameraBoundsAndTransform(image.GetBounds(), imageRotation);
            manualCorrectionView.SetPlanes();

            if (useImageBounds)
                resultsView.SetProjectionBounds(image.GetBounds());

            medicalImageDrawer.Build(image, () => { OnMedicalImageDrawerBuilt(labelMap); }, OnDicomBoundsCalculated);
            uiManager.SetActiveTab(mainView);
            uiManager.ActivateTab(resultsView);
            uiManager.ActivateTab(manualCorrectionView);

            mainView.GetAnalysisMessageViewer().SetMessageCounts(analysisMessages);
            PopupUtility.OpenSolverLogPopup(analysisMessages, null, new string[] { "Analyzed case loaded", "Analysis contains" });
        }

        private void OnImageLoaded(MedicalImage<short> image, Mesh patientMesh)
        {
            currentImage = image;

            patientMesh.RecalculateNormals();
            Quaternion imageRotation = Quaternion.LookRotation(Vector3.right, Vector3.forward);

            saveCaseButtonDisabler.SetActive(false);

            triangleAdjacencyHandler = () => ThreadSyncUtility.Synchronize(SetPatientMeshSegmentationSeedPoints);
            mainView.GetPatientSegmentation().TriangleAdjacencyBuilt += triangleAdjacencyHandler;

            mainView.InitializeHelperLaterality((LeftOrRight)this.bodyPartLaterality);
            mainView.SetPatient(patientMesh, image, imageRotation);
            mainView.SetVisible(true);

            resultsView.SetCameraBoundsAndTransform(image.GetBounds(), imageRotation);
            medicalImageDrawer.Build(image, () => { OnMedicalImageDrawerBuilt(); }, OnDicomBoundsCalculated);
            uiManager.SetActiveTab(mainView);
            StatusDisplay.SetStatus(null);
        }

        private void OnDicomReceived(bool success, string pathToDicomFolder)
        {
            Debug.Log($"On DICOM received: {success.ToString()}");

            if (!success)
            {
                NotificationUtility.IssueInformation("ReceiveDICOMFail");
                return;
            }

            medicalDataBrowser.Run((MedicalImage<short> image) =>
            {
                ThreadSyncUtility.Synchronize(() => OnReceiveImage(image));
            }, (bool isDecompressingImage) =>
            {
                OnDicomLoading(isDecompressingImage);
            }, pathToDicomFolder);
        }

        private void OnDicomLoading(bool isDecompressingImage)
        {
            ClearScene();

            if (isDecompressingImage)
            {
                StatusDisplay.SetStatus("Decompressing DICOM images");
            }
            else
            {
                StatusDisplay.SetStatus("Loading DICOM images");
            }
        }

        private void UpdateMeshesFromManualCorrection()
        {
            StatusDisplay.SetStatus("Updating 3D models", forcePopup: true);
            UpdateMeshesFromLabelMapAnnotations(manualCorrectionView.annotationLabelMap, analyzedImage);
        }

        private void SaveSegmentedSTLs()
        {
            string folderPath = Dialogs.SelectFolder("Save STL models to");

            if (!String.IsNullOrEmpty(folderPath))
            {
                Mesh[] meshes = GetCombinedMeshes(analyzedMeshesManager.GetAllMeshes(), correctedMeshesManager.GetAllMeshes());
                if (meshes != null)
                {
                    Mesh[] meshToWrite = new Mesh[meshes.Length];

                    for (int i = 0; i < meshes.Length; i++)
                    {
                        meshToWrite[i] = new Mesh
                        {
                            name = meshes[i].name,
                            indexFormat = meshes[i].indexFormat,
                            vertices = meshes[i].vertices,
                            triangles = meshes[i].triangles
                        };
                        // The copies are mirrored and re-wound into file space, so the meshes
                        // owned by the managers are not altered by the export.
                        meshToWrite[i].FlipHandednessXY();
                        meshToWrite[i].FlipElementOrder();
                    }

                    if (meshToWrite != null)
                        for (int i = 0; i < meshToWrite.Length; i++)
                        {
                            STLStream.Write(meshToWrite[i], folderPath + "/" + meshToWrite[i].name + ".stl", "");
                        }
                }

                NotificationUtility.IssueInformation("STLSaveSuccess", "", () =>
                {
                    Process.Start("explorer.exe", folderPath);
                });
            }
        }

        public void UpdateMeshesFromLabelMapAnnotations(AnnotationLabelMap annotation, MedicalImage<short> image)
        {
            manualCorrectionView.MeshUpdateStarted();
            annotation.MeshesBuilt += OnMeshesBuilt;
            annotation.BuildEditedMeshes(image);
        }

        private void OnMeshesBuilt(Mesh[] meshes, int[] regions, AnnotationLabelMap annotation)
        {
            StatusDisplay.SetStatus(null);
            correctedMeshesManager.DestroyAllMeshes();
            for (int i = 0; i < meshes.Length; i++)
            {
                correctedMeshesManager.SetMesh(meshes[i]);
            }

            SetCorrectedMeshesToMainView(correctedMeshesManager.GetAllMeshes());
            SetCorrectedMeshesToManualCorrectionView(correctedMeshesManager.GetAllMeshes());

            // The handler is removed once the meshes are built, so each BuildEditedMeshes call
            // leads to exactly one OnMeshesBuilt.
            annotation.MeshesBuilt -= OnMeshesBuilt;
            osteotomyView.correctedMeshesChanged = true;
            manualCorrectionView.MeshUpdateEnded();
        }

        private void SetCorrectedMeshesToMainView(Mesh[] correctedMeshes)
        {
            Mesh[] analyzedMeshes = analyzedMeshesManager.GetAllMeshes();

            Dictionary<string, IntPtr> tempMeshes = new Dictionary<string, IntPtr>();
            float[][][] comparingDistanceMaps = new float[analyzedMeshes.Length][][];
            for (int i = 0; i < analyzedMeshes.Length; i++)
            {
                // Metal meshes keep a null entry in comparingDistanceMaps and are never passed to
                // the native library.
                if (!analyzedMeshes[i].name.Contains("Metal"))
                {
                    comparingDistanceMaps[i] = new float[2][];
                    bool isCorrected = false;
                    for (int j = 0; j < correctedMeshes.Length; j++)
                    {
                        if (analyzedMeshes[i].name == correctedMeshes[j].name)
                        {
                            analyzedMeshes[i] = correctedMeshes[j];
                            var blankValues = new float[correctedMeshes[j].vertices.Length];
                            // Corrected meshes have no HU field, so every vertex is given the
                            // constant 1.0 in place of huValues.
                            System.Threading.Tasks.Parallel.For(0, blankValues.Length, k => { blankValues[k] = 1.0f; });
                            comparingDistanceMaps[i][0] = blankValues;
                            isCorrected = true;
                            break;
                        }
                    }

                    // The analyzed DMesh mesh is found by name: when metal meshes were filtered
                    // out in OnSolverComplete, analyzedDMeshMeshes holds more meshes than
                    // analyzedMeshesManager, so their indices differ.
                    if (!isCorrected && Array.Find(analyzedDMeshMeshes, mesh => mesh.name == analyzedMeshes[i].name).vertexFields.TryGetValue("huValues", out var huValues))
                        comparingDistanceMaps[i][0] = huValues;
                    tempMeshes.Add(analyzedMeshes[i].name, DMeshLibrary.NewTriangleMesh(analyzedMeshes[i].vertices, analyzedMeshes[i].triangles));
                }
            }
            // Distances are computed between all non-metal meshes together in one call. Each
            // mesh's "normal distance" field is therefore relative to its neighbours and is read
            // back by name afterwards.
            DMeshLibrary.RecomputeTriangleMeshDistances(tempMeshes.Values.ToArray(), optionsPtr);
            for (int i = 0; i < analyzedMeshes.Length; i++)
            {
                if (!analyzedMeshes[i].name.Contains("Metal"))
                {
                    float[] distanceMap = new float[analyzedMeshes[i].vertices.Length];
                    if (!DMeshLibrary.GetVertexField(tempMeshes[analyzedMeshes[i].name], "normal distance", distanceMap))
                    {
                        Debug.LogWarning($"Unable to retrieve a distance map for {analyzedMeshes[i].name}");
                        // float.MaxValue marks every vertex as having no usable distance when the
                        // library returns no field.
                        System.Threading.Tasks.Parallel.For(0, distanceMap.Length, j => { distanceMap[j] = float.MaxValue; });
                    }
                    comparingDistanceMaps[i][1] = distanceMap;
                }
            }

            mainView.SetCorrectedObjects(analyzedMeshes, comparingDistanceMaps);
        }

        private void SetCorrectedMeshesToManualCorrectionView(Mesh[] correctedMeshes)
        {
            Mesh[] combinedMeshes = GetCombinedMeshes(analyzedMeshesManager.GetAllMeshes(), correctedMeshes);
            manualCorrectionView.SetCorrectedObjects(combinedMeshes);
        }

        private Mesh[] GetCombinedMeshes(Mesh[] analyzedMeshes, Mesh[] correctedMeshes)
        {
            // This writes corrected meshes into the array it was given, matched by name, and
            // returns that same array. Callers get the analyzed list with every corrected mesh put
            // in the place of its same-named analyzed mesh.
            for (int i = 0; i < analyzedMeshes.Length; i++)
            {
                for (int j = 0; j < correctedMeshes.Length; j++)
                {
                    if (analyzedMeshes[i].name == correctedMeshes[j].name)
                    {
                        analyzedMeshes[i] = correctedMeshes[j];
                        break;
                    }
                }
            }
            return analyzedMeshes;
        }

        private void UpdateOsteotomyMeshes(ModelType modelType)
        {
            if (modelType == ModelType.Analyzed)
            {
                Mesh[] combinedMeshes = correctedMeshesManager.GetAllMeshes();

                DMesh.Mesh[] combinedDMeshMeshes = new DMesh.Mesh[combinedMeshes.Length];
                VolumeMesh[] combinedVolumeDMeshMeshes = new VolumeMesh[combinedMeshes.Length];
                for (int i = 0; i < combinedMeshes.Length; i++)
                {
                    // The analyzed and volume DMesh arrays are matched by index, so
                    // analyzedVolumeDMeshes[j] must belong to analyzedDMeshMeshes[j]. A corrected
                    // mesh whose name has no analyzed counterpart leaves a null entry in both
                    // arrays.
                    for (int j = 0; j < analyzedDMeshMeshes.Length; j++)
                    {
                        if (combinedMeshes[i].name.Equals(analyzedDMeshMeshes[j].name))
                        {
                            combinedDMeshMeshes[i] = analyzedDMeshMeshes[j];
                            combinedVolumeDMeshMeshes[i] = analyzedVolumeDMeshes[j];
                        }
                    }
                }

                osteotomyView.ChangeMeshes(modelType, combinedDMeshMeshes, combinedVolumeDMeshMeshes);
            }
            else if (modelType == ModelType.Corrected)
            {
                Mesh[] combinedMeshes = correctedMeshesManager.GetAllMeshes();

                DMesh.Mesh[] combinedDMeshMeshes = new DMesh.Mesh[combinedMeshes.Length];

                for (int i = 0; i < combinedMeshes.Length; i++)
                {
                    Vector3[] verts = combinedMeshes[i].vertices;
                    for (int j = 0; j < verts.Length; j++)
                    {
                        verts[j] = new Vector3(verts[j].y, verts[j].x, verts[j].z);
                    }

                    int[] triangles = combinedMeshes[i].triangles;
                    // Swapping the second and third index of each triangle reverses its winding.
                    // The Y/X swap above mirrors the mesh, so the winding is reversed to keep the
                    // face normals pointing outward in DMesh space. These arrays are copies
                    // returned by Mesh.vertices and Mesh.triangles, so the Unity meshes themselves
                    // are left unchanged.
                    for (int j = 0; j < triangles.Length; j += 3)
                    {
                        int curr = triangles[j + 1];
                        triangles[j + 1] = triangles[j + 2];
                        triangles[j + 2] = curr;
                    }

                    int[] regions = MeshUtility.GetEmptyRegions(combinedMeshes[i]);

                    combinedDMeshMeshes[i] = new DMesh.Mesh
                    {
                        name = combinedMeshes[i].name,
                        vertices = verts,
                        triangles = triangles,
                        regions = regions,
                        modelState = ModelState.Isosurface
                    };
                }
                osteotomyView.ChangeMeshes(modelType, combinedDMeshMeshes, null);
            }
        }

        private AnnotationLabelMap BuildLabelMapAnnotation(short[] labelmap, string casePath, MedicalImage<short> medicalImage)
        {
            return AnnotationLabelMap.FromAnnotationData(labelmap, casePath, medicalImage);
        }

        private void OnExportLocationSelected(string location)
        {
            if(location == "PACS")
            {
                string casePath = PathUtility.GetLocalWorkingDirectory();
                if (!Directory.Exists(casePath + "/images"))
                {
                    Directory.CreateDirectory(casePath + "/images");
                }

                List<List<string>> plotImagesPath = new List<List<string>>(analyses.Count);
                foreach (Analysis analysis in analyses)
                {
                    plotImagesPath.Add(resultsView.SaveAnalysisImagesToFolder(analysis, $"{casePath}/images"));
                }

                string reportImage = OutputWriter.WriteReport(casePath, analyzedImage.metadata,
                    analyses, plotImagesPath);

                if (!string.IsNullOrEmpty(reportImage))
                {
                    string pdfFilePath = casePath + "/Oblevan Analysis Report.dcm";
                    PdfEncapsulation.Encapsulate(reportImage, pdfFilePath, analyzedImage);
                    PdfEncapsulation.Send(pdfFilePath, Settings.OutboundIP, Settings.OutboundPort, Settings.OutboundLocalAE, Settings.OutboundRemoteAE, OnReportSentToPacs);
                }
            }
            else
            {
                StartCoroutine(SelectReportFolder());
            }
        }

        private void OnReportSentToPacs(bool success, string message)
        {
            if (success)
            {
                NotificationUtility.IssueInformation("PACSSendSuccess");
            }
            else
            {
                NotificationUtility.IssueInformation("PACSSendFail");
                Debug.LogError(message);
            }
        }

        private void OnExitPopupClosed(bool quit)
        {
            if (quit)
            {
                Application.Quit();
            }
        }

        private void SetPatientMeshSegmentationSeedPoints()
        {
            // Only cases whose image was stored as image.lz4 carry seed coordinates that can be
            // restored. Other cases return early, and the handler then stays subscribed to
            // TriangleAdjacencyBuilt.
            if (!File.Exists(PathUtility.GetLocalWorkingDirectory() + "/image.lz4"))
                return;

            string configText = File.ReadAllText(PathUtility.GetLocalWorkingDirectory() + "/caseData.json");
            CaseDataJsonTemplate.Data caseData = CaseDataJsonTemplate.Deserialize(configText);

            byte[] bytes = File.ReadAllBytes(PathUtility.GetLocalWorkingDirectory() + "/image.lz4");
            // The LZ4 block carries no original length, so the decoder takes the uncompressed size
            // that was recorded in caseData.json when the image was compressed in RunSolver. If
            // caseData.json is missing this method throws, because of the earlier ReadAllText.
            byte[] decompressed = LZ4.LZ4Decoder.Decompress(bytes, 0, 0, (int)caseData.uncompressedImageSize);

            float[] seedCoords = Reader.ReadSeedCoords(decompressed);
            if (seedCoords == null)
                return;

            // Each seed record is four floats: a region index followed by three coordinates. The
            // region read advances i by one and the loop step adds three more, so i moves four
            // floats per record. The capacity is Length / 4 for the same reason. For example, 8
            // floats make two seed points, one starting at index 0 and one at index 4.
            List<SeedPoint> seedPoints = new List<SeedPoint>(seedCoords.Length / 4);
            for (int i = 0; i < seedCoords.Length; i += 3)
            {
                SeedPoint seedPoint = new SeedPoint();
                seedPoint.regionIndex = (int)seedCoords[i++];
                // The stored X and Y are swapped back into Unity space here, matching the XY
                // handedness flip used elsewhere. Because i already points past the region index,
                // the X value comes from i + 1 and the Y value from i.
                seedPoint.coords = new Vector3(seedCoords[i + 1], seedCoords[i], seedCoords[i + 2]);
                seedPoints.Add(seedPoint);
            }

            mainView.GetPatientSegmentation().SetMeshRegionSeeds(seedPoints);
            mainView.OnMeshRegionSeedsSet();
            StatusDisplay.SetStatus(null);
            mainView.GetPatientSegmentation().TriangleAdjacencyBuilt -= triangleAdjacencyHandler;
        }

        private void SetAutomationSegmentationSeedPoints()
        {
            List<SeedPoint> seedPoints = FileIOUtility.ReadSeedPointsFromFile(argsSeedsFilePath);
            mainView.GetPatientSegmentation().SetMeshRegionSeeds(seedPoints);
            mainView.OnMeshRegionSeedsSet();
            mainView.GetPatientSegmentation().TriangleAdjacencyBuilt -= triangleAdjacencyHandler;
            StatusDisplay.SetStatus("Segmenting 3D model");
            RunSegmentation(false, true);
        }

        private void UploadReportFiles(SerializableEmail serializableEmail)
        {
            serializableEmail.attachments.Add(new SerializableEmail.EmailAttachment("/" + PathUtility.GetCustomerLinuxCaseFolder() + "/Player.log", "text/plain"));
            string emailFilePath = Path.Combine(PathUtility.GetLocalWorkingDirectory(), "email.json");
            File.WriteAllText(emailFilePath, JsonUtility.ToJson(serializableEmail));

            File.Copy(Path.Combine(Application.persistentDataPath, "Player.log"), Path.Combine(PathUtility.GetLocalWorkingDirectory(), "Player.log"), true);
            List<string> filesToUpload = new List<string>();
            if (!ProductManager.isCloudBuild)
            {
                if (File.Exists(PathUtility.GetSolverLogPath()))
                    filesToUpload.Add(PathUtility.GetSolverLogPath());
            }
            filesToUpload.Add(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "Player.log"));
            filesToUpload.Add(Path.Combine(emailFilePath));
            sshConnection.UploadFiles(filesToUpload.ToArray(), PathUtility.GetCustomerLinuxCaseFolder(), OnReportFilesUploaded);
        }

        public void OnReportFilesUploaded(bool success, string message)
        {
            if (success)
            {
                sshConnection.SendEmail( "/" + PathUtility.GetCustomerLinuxCaseFolder() + "/email.json", 
                    (bool senderSuccess, string senderMessage) =>
                    {
                        ThreadSyncUtility.Synchronize(() => helpView.OnReportSenderComplete(senderSuccess, senderMessage));
                    });
            }
            else
            {
                ThreadSyncUtility.Synchronize(() =>
                {
                    NotificationUtility.IssueInformation("ReportSendFail");
                    StatusDisplay.SetStatus(null);
                });
            }
        }

        private void UploadImageForAnalysis(string contactEmail, string description)
        {
            if (currentImage != null)
            {
                StatusDisplay.SetStatus("Preparing image");
                string fileName = Regex.Replace(currentImage.metadata.patientID + "_" + PathUtility.Timestamp, "[^a-zA-Z0-9_.]+", "") + caseFileExtension;
                string localImagePath = Path.Combine(PathUtility.GetLocalWorkingDirectory(), fileName);
                string remoteImagePath = "/" + PathUtility.GetCustomerLinuxCaseFolder() + "-TBA/" + fileName;

                SerializableEmail serializableEmail = new SerializableEmail();
                serializableEmail.customerID = ProductManager.customerID;
                serializableEmail.subject = "Image Analysis Request";
                serializableEmail.body = "Title: Image Analysis Request\n\n" +
                    "CustomerID: " + ProductManager.customerID + "\n\n" +
                    "Contact: " + contactEmail + "\n\n" +
                    "Description: " + description + "\n\n" +
                    "Image Location: \n" + remoteImagePath;
                serializableEmail.fromProduct = ProductManager.productName;
                serializableEmail.toAddress = "support@vendor.example";

                string emailFilePath = Path.Combine(PathUtility.GetLocalWorkingDirectory(), "email.json");
                File.WriteAllText(emailFilePath, JsonUtility.ToJson(serializableEmail));

                sshConnection.UploadFiles(new string[] { emailFilePath }, PathUtility.GetCustomerLinuxCaseFolder() + "-TBA",
                    (bool success, string message) =>
                    {
                        ThreadSyncUtility.Synchronize(() => OnImageAnalysisRequestUploaded(success, localImagePath));
                    });
            }
            else
            {
                NotificationUtility.IssueInformation("NoImageSelected");
            }
        }

        private void SaveSegmentedLabelmap()
        {
            helpView.SaveSegmentedLabelMapFiles(manualCorrectionView.annotationLabelMap, analyzedImage); 
        }

        private void OnImageAnalysisRequestUploaded(bool success, string imagePath)
        {
            if (success)
            {
                sshConnection.SendEmail("/" + PathUtility.GetCustomerLinuxCaseFolder() + "-TBA/email.json",
                   (bool emailSuccess, string emailMessage) =>
                   {
                       ThreadSyncUtility.Synchronize(() => OnImageAnalysisRequestSent(emailSuccess, imagePath));
                   });
            }
            else
            {
                StatusDisplay.SetStatus(null);
                NotificationUtility.IssueInformation("ImageUploadFail");
            }
        }

        private void OnImageAnalysisRequestSent(bool success, string imagePath)
        {
            if (success)
            {
                new Thread(() =>
                {
                    CaseUtility.Save(imagePath, caseFileExtension, currentImage,
                        (bool caseSuccess, string caseMessage) =>
                        {
                            ThreadSyncUtility.Synchronize(() => OnImageSavedForAnalysis(caseSuccess, imagePath));
                        });
                }).Start();
            }
            else
            {
                StatusDisplay.SetStatus(null);
                NotificationUtility.IssueInformation("ImageUploadFail");
            }
        }

        private void OnImageSavedForAnalysis(bool success, string imagePath)
        {
            if (success)
            {
                sshConnection.UploadFiles(new string[] { imagePath }, PathUtility.GetCustomerLinuxCaseFolder() + "-TBA",
                    (bool uploadSuccess, string uploadMessage) =>
                    {
                        ThreadSyncUtility.Synchronize(() => OnImageUploadedForAnalysis(uploadSuccess, uploadMessage));
                    },
                    (int progress) =>
                    {
                        ThreadSyncUtility.Synchronize(() => OnUploadProgress(progress));
                    });
            }
            else
            {
                Debug.LogError("Unable to save image");
                NotificationUtility.IssueInformation("ImageUploadFail");
            }
        }

        private void OnImageUploadedForAnalysis(bool success, string message)
        {
            StatusDisplay.SetStatus(null);
            if (success)
                NotificationUtility.IssueInformation("ImageUploadSuccess");
            else
                NotificationUtility.IssueInformation(message);
        }

        private void SaveReport()
        {
            if(Settings.AllOutboundSettingsSet && !useAutomatedWorkflow && analyzedImage.metadata.dicomDataset != null)
            {
                PopupUtility.OpenExportPopup(OnExportLocationSelected);
                return;
            }
            StartCoroutine(SelectReportFolder());
        }

        private IEnumerator SelectReportFolder()
        {
            string folderPath = argsOutputPath != null ? argsOutputPath : Dialogs.SelectFolder("Save Report");

            if (!string.IsNullOrEmpty(folderPath))
            {
                StatusDisplay.SetStatus("Saving report");
                yield return null;

                SaveReportToFolder(folderPath);
            }
        }

        private void SaveReportToFolder(string folderPath)
        {
            // Each report goes into its own timestamped subfolder under the chosen folder.
            folderPath = Path.Combine(folderPath, "Report " + PathUtility.Timestamp);
            if (!Directory.Exists(folderPath + "/images"))
            {
                Directory.CreateDirectory(folderPath + "/images");
            }
            if (ProductManager.isInternalBuild)
            {
                DirectoryInfo localDir = new DirectoryInfo(PathUtility.GetLocalWorkingDirectory() + "/resultMeshes");
                var remoteDir = Directory.CreateDirectory(folderPath + "/resultMeshes/");
                foreach (var file in localDir.GetFiles())
                {
                    Debug.Log("Trying to write: " + file.Name);
                    // remoteDir.FullName ends with a separator because the path was created with a
                    // trailing slash, so plain concatenation forms a valid file path.
                    file.CopyTo(Path.Combine(remoteDir.FullName + file.Name), true);
                }
            }

            List<List<string>> plotImagesPath = new List<List<string>>(analyses.Count);
            foreach (Analysis analysis in analyses)
            {
                plotImagesPath.Add(resultsView.SaveAnalysisImagesToFolder(analysis, $"{folderPath}/images"));
            }

            OutputWriter.Write(folderPath, ProductManager.useLimitedFeatures ? null : analyzedMeshesManager.GetAllMeshes(),
                analyses, plotImagesPath, analyzedImage.metadata);

            PopupUtility.OpenExitPopup(OnExitPopupClosed,
                new bool[] { false, true },
                new string[] { "Analysis saved successfully", "Return to Bonelogic?", "RETURN", "EXIT" });

            StatusDisplay.SetStatus(null);
        }

        private void SaveCaseToFolder()
        {
            string filter = $"{programName} Case Files (*{caseFileExtension})|*{caseFileExtension}";
            string targetPath = Dialogs.SelectSavePath(
                            filter,
                            "Save Case", null,
                            Regex.Replace(currentImage.metadata.patientID + "_" + PathUtility.Timestamp, "[^a-zA-Z0-9_.]+", ""));

            if (string.IsNullOrEmpty(targetPath))
                return;

            StatusDisplay.SetStatus("Saving case");

            if (analyzedImage == null)
            {
                new Thread(() =>
                {
                    CaseUtility.Save(targetPath, caseFileExtension, currentImage, mainView.GetPatientSegmentation().GetSeedCoords(),
                       (bool success, string message) =>
                       {
                           ThreadSyncUtility.Synchronize(() => OnCaseSaved(success, message));
                       });
                }).Start();
            }
            else
            {
                if (ProductManager.availableLicenses.Contains(ProductName.Osteotomy))
                {
                    OsteotomyData[] osteotomyData = osteotomyView.GetOsteotomyData();

                    Mesh[] corrected = correctedMeshesManager.GetAllMeshes();
                    DMesh.DMeshObject[] DMeshcorrected = new DMeshObject[corrected.Length];
                    if (DMeshcorrected.Length > 0)
                    {
                        for (int i = 0; i < corrected.Length; i++)
                        {
                            var regions = MeshUtility.GetEmptyRegions(corrected[i]);
                            DMeshcorrected[i] = corrected[i].ToDMeshObject(regions);
                        }
                        DMesh.Writer.Write(PathUtility.GetLocalWorkingDirectory() + "/correctedMeshes.dmesh", DMeshcorrected);
                    }

                    if (manualCorrectionView.annotationLabelMap != null)
                    {
                        short[] image = manualCorrectionView.annotationLabelMap.DataShort;
                        // Each short is two bytes, so a label map of N voxels becomes 2N bytes.
                        // For example, 1,000 voxels give 2,000 bytes.
                        byte[] imageBytes = new byte[image.Length * 2];
                        Buffer.BlockCopy(image, 0, imageBytes, 0, imageBytes.Length);
                        var compressed = imageBytes.CompressBytes();
                        var imageObject = new DMeshObject(
                           "image 3D",
                           DMeshField.StringField("value type", "int16"),
                           DMeshField.ArrayField("dimensions", analyzedImage.voxelDimensions.ToIntArray()),
                           DMeshField.ArrayField("dicom to patient", analyzedImage.dicomToPatient.ToFloatArray()),
                           DMeshField.ValueField("compressed", Convert.ToInt64(true)),
                           DMeshField.ArrayField("voxels", compressed));
                        byte[] imageBytesMesh = DMeshConvert.ToByteArray(imageObject);

                        File.WriteAllBytes(PathUtility.GetLocalWorkingDirectory() + "/correctedLabels.dimage", imageBytesMesh);
                    }

                    new Thread(() =>
                    {
                        CaseUtility.Save(targetPath, caseFileExtension, analyzedImage,
                            bodyPartLaterality,
                            mainView.GetAnalyzedSegmentation().GetSeedCoords(),
                            analysisMessages,
                            osteotomyData, 
							manualCorrectionView.annotationLabelMap.editedIndexes.ToArray(),
							(bool success, string message) =>
                            {
                                ThreadSyncUtility.Synchronize(() => OnCaseSaved(success, message));
                            });
                    }).Start();
                }
                else
                {
                    new Thread(() =>
                    {
                        CaseUtility.Save(targetPath, caseFileExtension, analyzedImage,
                            bodyPartLaterality,
                            mainView.GetAnalyzedSegmentation().GetSeedCoords(),
                            analysisMessages,
                            null, null,
                            (bool success, string message) =>
                            {
                                ThreadSyncUtility.Synchronize(() => OnCaseSaved(success, message));
                            });
                    }).Start();
                }
            }
        }

        private SolverInput GetSolverInput()
        {
            if (!ProductManager.isCloudBuild)
            {
                SolverInput result = new SolverInput();
                result.imagePath = StringUtility.GetImageFileName();
                result.targetMeshes = "targetMeshes.dmesh";
                result.writeMetalMeshes = mainView.ShowRemovedMetal;
                result.bodyPart = bodyPart;

                return result;
            }
            else
            {
                SolverInput result = new SolverInput();
                result.imagePath = StringUtility.GetImageFileName();
                result.targetMeshes = "";
                result.writeMetalMeshes = mainView.ShowRemovedMetal;
                result.bodyPart = bodyPart;

                return result;
            }
        }

        public LeftOrRight GetBodyPartLateralityFromDicom()
        {
            string laterality = currentImage.metadata.laterality;

            // Only the first letter counts, case-insensitively. "L" or "left" gives Left, "R"
            // gives Right, and anything else, including an empty string, gives None. This throws
            // if laterality is null.
            if (laterality.StartsWith("l", StringComparison.InvariantCultureIgnoreCase)) return LeftOrRight.Left;
            else if (laterality.StartsWith("r", StringComparison.InvariantCultureIgnoreCase)) return LeftOrRight.Right;

            return LeftOrRight.None;
        }

        private void ResetWorkingDirectory()
        {
            // An empty timestamp means no working directory exists yet, so there is nothing to
            // delete.
            if (String.IsNullOrEmpty(PathUtility.Timestamp))
            {
                PathUtility.CreateWorkingDirectory(DateTime.Now.ToString("yy-MM-dd-HH-mm-ss"));
            }
            else
            {
                Directory.Delete(PathUtility.GetLocalWorkingDirectory(), true);
                if (ProductManager.isCloudBuild) DeleteRemoteFiles(onApplicationQuit: false);
                PathUtility.CreateWorkingDirectory(DateTime.Now.ToString("yy-MM-dd-HH-mm-ss"));
            }
        }

        private bool isRecreateMesh = false;

        private void DeleteRemoteFiles(bool onApplicationQuit)
        {
            remoteDataDeleted = true;
            if (PathUtility.GetCustomerLinuxCaseFolder() != null)
            {
                if (onApplicationQuit)
                {
                    sshConnection.DeleteFiles("/" + PathUtility.GetCustomerLinuxCaseFolder(), (bool success, string message) =>
                    {
                        ThreadSyncUtility.Synchronize(() => Application.Quit());
                    });
                }
                else
                {
                    sshConnection.DeleteFiles("/" + PathUtility.GetCustomerLinuxCaseFolder(), (bool success, string message) =>
                    {
                        ThreadSyncUtility.Synchronize(() => { });
                    });
                }
            }
        }

        private void ClearScene()
        {
            ResetWorkingDirectory();

            meshManager.DestroyAllMeshes();
            analyzedMeshesManager.DestroyAllMeshes();
            correctedMeshesManager.DestroyAllMeshes();

            mainView.Clear();

            saveReportButtonDisabler.SetActive(true);
            saveCaseButtonDisabler.SetActive(true);

            resultsView.Clear();
            resultsView.SetVisible(false);
            osteotomyView.Clear();
            osteotomyView.SetVisible(false);

            uiManager.SetActiveTab(mainView);
            uiManager.DeactivateTab(resultsView);
            uiManager.DeactivateTab(manualCorrectionView);
            uiManager.DeactivateTab(osteotomyView);
        }

        private bool OnQuit()
        {
            if (ProductManager.isCloudBuild)
            {
                // In cloud builds the quit is cancelled until the remote files are deleted.
                // DeleteRemoteFiles then sets remoteDataDeleted and calls Quit again from its
                // callback, so OnQuit runs a second time and this time allows the quit.
                if (remoteDataDeleted)
                {
                    if (deleteWorkingDirAfter)
                    {
                        if (!String.IsNullOrEmpty(PathUtility.Timestamp))
                        {
                            Directory.Delete(PathUtility.GetLocalWorkingDirectory(), true);
                        }
                        string zipPath = Path.Combine(PathUtility.GetLocalWorkingDirectoryRoot(), "RECEIVED_DICOM");
                        if (Directory.Exists(zipPath))
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(zipPath);

                            foreach (FileInfo file in dirInfo.GetFiles())
                            {
                                file.Delete();
                            }
                            foreach (DirectoryInfo subDirectory in dirInfo.GetDirectories())
                            {
                                subDirectory.Delete(true);
                            }
                        }
                    }
                    if (!Application.isEditor)
                    {
                        // Outside the editor the process is killed right after cleanup rather than
                        // waiting for Unity's normal shutdown.
                        Process.GetCurrentProcess().Kill();
                    }
                    return true;
                }
                else
                {
                    Debug.Log("Deleting remote data");
                    SshConnection.TerminateComputations();

                    try
                    {
                        StatusDisplay.SetStatus("Shutting down", forcePopup: true);
                        DeleteRemoteFiles(onApplicationQuit: true);
                    }
                    catch (Exception e)
                    {
                        Debug.Log(e.ToString());
                    }
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        private void OnDestroy()
        {
            if (deleteWorkingDirAfter)
            {
                string zipPath = Path.Combine(PathUtility.GetLocalWorkingDirectoryRoot(), "RECEIVED_DICOM");
                if (Directory.Exists(zipPath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(zipPath);

                    foreach (FileInfo file in dirInfo.GetFiles())
                    {
                        file.Delete();
                    }
                    foreach (DirectoryInfo subDirectory in dirInfo.GetDirectories())
                    {
                        subDirectory.Delete(true);
                    }
                }

                // The RECEIVED_DICOM folder is emptied but kept. The working directory is deleted
                // only if one was created.
                if (String.IsNullOrEmpty(PathUtility.Timestamp)) return;
                Directory.Delete(PathUtility.GetLocalWorkingDirectory(), true);
            }
            Resources.UnloadUnusedAssets();
        }
    }
}
