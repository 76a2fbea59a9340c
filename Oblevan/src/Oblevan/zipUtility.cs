using System;
using Ionic.Zip;

namespace Oblevan
{
    /// <summary>
    /// Contains convenience functions for wrapping the Ionic.Zip library implementation.
    /// </summary>
    public static class ZipUtility
    {
        /// <summary>
        /// Compress any directory/file using the Ionic.Zip library. All paths passed to this function must
        /// be full paths.
        /// </summary>
        /// <param name="sourceDirectory">The source directory to compress from.</param>
        /// <param name="targetPath">The full path and target archive name.</param>
        public static void Compress(string sourceDirectory, string targetPath)
        {
            // Builds the whole archive in one Save; an existing file at targetPath is overwritten
            // by DotNetZip.
            using (ZipFile zip = new ZipFile())
            {
                // Entries are stored relative to sourceDirectory, so the archive contents do not
                // include the folder's own name.
                zip.AddDirectory(sourceDirectory);
                // Stores files uncompressed, trading archive size for speed.
                zip.CompressionMethod = CompressionMethod.None;
                zip.Comment           = "This archive was created on " + DateTime.Now.ToString("G");
                // -1 turns off DotNetZip's parallel deflate, which in any case has nothing to do
                // once compression is off.
                zip.ParallelDeflateThreshold = -1L;
                zip.Save(targetPath);
            }
        }

        /// <summary>
        /// Decompress the given file or folder using the Ionic.Zip library. All paths passed to this function
        /// must be full paths.
        /// </summary>
        /// <param name="sourceArchive">The source archive to be decompressed.</param>
        /// <param name="targetPath">Target output directory.</param>
        /// <param name="overwrite">Set to true if we are required to overwrite existing files.</param>
        public static void Decompress(string sourceArchive, string targetPath, bool overwrite = true)
        {
            using (ZipFile zip = ZipFile.Read(sourceArchive))
            {
                foreach (ZipEntry entry in zip)
                {
                    // Without overwrite, Extract throws when a target file already exists, leaving
                    // the entries before it already extracted.
                    if (overwrite)
                        entry.Extract(targetPath, ExtractExistingFileAction.OverwriteSilently);
                    else
                        entry.Extract(targetPath);
                }
            }
        }
    }
}
