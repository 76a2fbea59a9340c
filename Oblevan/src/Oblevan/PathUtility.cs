using System;
using System.IO;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// Utility for conveniently providing path names. Contains static methods for retrieving commonly
    /// used path names such as the working directory of the local or remote program.
    /// </summary>
    public class PathUtility : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so every static member below assumes this component has already woken in
        /// the scene; calling them earlier throws a NullReferenceException.
        /// </summary>
        private static PathUtility instance;

        /// <summary>
        /// Timestamp of the cloud job. Timestamp is used as naming convention for working directories.
        /// </summary>
        private string timestamp;
        private string dataPath;
        private string persistentDataPath;
        private const string workingDirectory = "WORKING_DIRECTORY";

        private void Awake()
        {  
            instance                  = this;
            instance.timestamp        = string.Empty;
            // Cached here because Application paths may only be read on the main thread; the
            // instance-based getters can then be called from worker threads.
            instance.persistentDataPath    = Application.persistentDataPath;
            instance.dataPath         = Application.dataPath;
        }

        //--------------------
        // Generic paths
        //--------------------
        public static string StandaloneSolverPath
        {
            // Reads Application.dataPath directly rather than the cached field, so unlike the
            // decoder path it needs the main thread.
            get => string.Format("{0}/Solver/Solver.exe", Application.dataPath);
        }
        public static string StandaloneDecoderPath
        {
            get => string.Format("{0}/Plugins/Decoder/Decoder.exe", instance.dataPath);
        }

        public static string InstallationDirectory
            => Directory.GetParent(Application.dataPath).ToString();

        public static string Timestamp
            => instance.timestamp;

        /// <summary>
        /// Stores the timestamp first, so every case path below changes even if creating the folder
        /// throws.
        /// </summary>
        public static bool CreateWorkingDirectory(string timestamp)
        {
            instance.timestamp = timestamp;
            // CreateDirectory also creates any missing parents and does nothing if the folder
            // exists, so repeated calls with one timestamp return true.
            return Directory.CreateDirectory($"{Application.persistentDataPath}/{workingDirectory}/{timestamp}").Exists;
        }
        public static void CreateWorkingDirectoryRoot()
        {
            string rootWorkFolder = $"{Application.persistentDataPath}/{workingDirectory}";
            if (!Directory.Exists(rootWorkFolder))
                Directory.CreateDirectory(rootWorkFolder);            
        }

        public static string GetLocalWorkingDirectoryRoot()
            => $"{instance.persistentDataPath}/{workingDirectory}";

        /// <summary>
        /// Until a working directory is created the timestamp is empty, and this returns the root
        /// with a trailing slash.
        /// </summary>
        public static string GetLocalWorkingDirectory()
            => $"{instance.persistentDataPath}/{workingDirectory}/{instance.timestamp}";

        /// <summary>
        /// Returns the given path with a timestamp appended to the file name.
        /// </summary>
        public static string AddTimestampToPath(string path)
        {
            // GetDirectoryName is null for a root path or a bare name without a folder part, and
            // Path.Combine then throws.
            string directory  = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            string extension  = Path.GetExtension(path);
            // Second resolution only; two calls within one second give the same name. Example:
            // "C:/a/log.txt" becomes "C:/a/log_24-05-01-13-07-09.txt".
            string timeStamp  = DateTime.Now.ToString("yy-MM-dd-HH-mm-ss");
            return $"{directory}_{timeStamp}{extension}";
        }

        /// <summary>
        /// Returns a path to the folder with the customer ID appended to the end. This should be 
        /// appended to the path for a folder which is to be shared with the customer and the Oblevan server.
        /// </summary>
        public static string GetCustomerSpecificFolder()
        {
            if (string.IsNullOrEmpty(ProductManager.customerID))
                return null;
            return $"{ProductManager.customerID}";
        }

        /// <summary>
        /// Returns a path to the folder with the customer ID and working directory folder appended to the end. This 
        /// is used for folder locations that are to be shared with the server and customer.
        /// </summary>
        public static string GetCustomerSpecificCaseFolder()
        {
            // Both values must be set; returns null rather than a partial path, so callers must
            // check for null.
            if (string.IsNullOrEmpty(ProductManager.customerID) || string.IsNullOrEmpty(instance.timestamp))
                return null;
            return $"{ProductManager.customerID}/{instance.timestamp}";
        }

        public static string GetIPPortFilePath()
        {
            return $"{Application.dataPath}/Utilities/remoteip.txt";
        }

        /// <summary>
        /// Sets the path that the client software sends on the the console to get stuff for particular cases, 
        /// for example the progress log.
        /// </summary>
        public static string GetCustomerLinuxCaseFolder()
        {
            if (string.IsNullOrEmpty(ProductManager.customerID) || string.IsNullOrEmpty(instance.timestamp))
                return null;
            // No leading slash, unlike GetCurrentCaseRemoteLogFile; callers receive a relative
            // form.
            return $"home/data/{LoginController.hashedUsername}/{instance.timestamp}";
        }

        public static string GetCustomerLinuxCaseNetworkFolder()
        {
            if (string.IsNullOrEmpty(ProductManager.customerID) || string.IsNullOrEmpty(instance.timestamp))
                return null;
            return $@"\\LINUXSERVER\data\{LoginController.hashedUsername}\{instance.timestamp}";
        }

        public static string GetLinuxJobFolder()
        {
            if (string.IsNullOrEmpty(ProductManager.customerID) || string.IsNullOrEmpty(instance.timestamp))
                return null;
            return $"home/jobfiles";
        }

        /// <summary>
        /// Sets the path that the client software sends on the the console to get stuff for particular cases, 
        /// for example the progress log.
        /// </summary>
        public static string GetCurrentCaseRemoteLogFile()
        {
            if (string.IsNullOrEmpty(ProductManager.customerID) || string.IsNullOrEmpty(instance.timestamp))
                return null;
            return $"/home/data/{LoginController.hashedUsername}/{instance.timestamp}/{"progressLog.txt"}";
        }

        /// <summary>
        /// Case-sensitive suffix check. Example: ("a/scan.DCM", ".dcm") returns "scan.DCM.dcm".
        /// </summary>
        public static string GetFilenameWithExtension(string path, string extension)
            => path.EndsWith(extension) ? Path.GetFileName(path) : Path.GetFileName(path) + extension;

        /// <summary>
        /// Returns the path to the log file which contains the text output of the solver process.
        /// </summary>
        public static string GetSolverLogPath()
            => Path.Combine(GetLocalWorkingDirectory(), "solver_log.txt");

        public static string GetWorkFolderArchiveName()
            => $"{instance.timestamp}.zip";

        public static string GetSolverInputFilePath()
            => $"{instance.persistentDataPath}/{workingDirectory}/{instance.timestamp}/solverInput.json";

        public static string GetSolverOutputFilePath()
            => $"{instance.persistentDataPath}/{workingDirectory}/{instance.timestamp}/solverOutput.json";

        public static string GetLocalStlExportDirectory()
            => $"{GetLocalWorkingDirectory()}/{"StlExport"}";

        public static string GetImagePath()
        {
            // Throws DirectoryNotFoundException when the case folder is missing; with no timestamp
            // it searches the root folder.
            string[] files = Directory.GetFiles(GetLocalWorkingDirectory());
            for (int i = 0; i < files.Length; i++)
            {
                // Matches any extension, so the result is whichever "image.*" the file system
                // lists first.
                if (Path.GetFileNameWithoutExtension(files[i]).Equals("image"))
                    return files[i];
            }

            return null;
        }

        public static string[] GetCaseFilePaths()
        {
            string localWorkDir = GetLocalWorkingDirectory();
            // Entries are relative to the working directory name, not to the case folder, and do
            // not include the timestamp.
            return new string[]
            {
                $"{workingDirectory}/image.lz4",
                $"{workingDirectory}/resultMeshes/resultMeshes.dmesh",
                $"{workingDirectory}/caseData.json",
            };
        }

        public static string GetJobFilePath()
        {
            return $"{instance.persistentDataPath}/{workingDirectory}/{instance.timestamp}/" + 
                $"job_{instance.timestamp}.json";
        }
    }
}
