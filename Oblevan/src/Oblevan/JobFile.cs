using System.Collections.Generic;

namespace Oblevan
{
    /// <summary>
    /// The job handed to the analyzer: which product asks, where the analyzer, the case folder, the
    /// solver input and the image are, and the customer's hardware id.
    /// </summary>
    public class JobFile
    {
        public string product;
        public string pathToSolverExe;
        public string pathToCaseFolder;
        public string pathToSolverInfo;
        public string pathToImage;
        public string hwId;
        public List<string> additionalArgs;

        public static string ToJsonFormat(JobFile jobFile)
        {
            return ConversionUtility.ToBetterJson(jobFile);
        }
    }
}
