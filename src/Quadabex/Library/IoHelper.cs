using System;
using System.IO;
using System.IO.Compression;

namespace Quadabex.Library
{
    public static class IoHelper
    {
        public static bool FileExists(string path) => File.Exists(path);

        public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

        /// <summary>
        /// Deletes the folder with all it holds; a missing folder is left alone.
        /// </summary>
        public static void RecursiveDeleteFolder(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        /// <summary>
        /// Zips the folder's content, entries relative to the folder, replacing an earlier zip.
        /// </summary>
        public static void CompressFolder(string sourceFolder, string zipFilePath)
        {
            PjUtility.Runtime.Logger.Log($"Compressing {sourceFolder} to {zipFilePath}");
            if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
            ZipFile.CreateFromDirectory(sourceFolder, zipFilePath);
        }

        public static void DeleteFile(string path, bool throwException)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                if (throwException) throw;
            }
        }
    }
}
