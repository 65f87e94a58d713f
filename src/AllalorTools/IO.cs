/*
 * Thin wrappers over System.IO.File and System.IO.Directory in the AllalorTools.IO namespace, each
 * handing its arguments directly to the framework call for the same job.
 */
using System.IO;

namespace AllalorTools.IO
{
    public static class File
    {
        /// <summary>
        /// WriteAllBytes creates the file or overwrites an existing one; the containing folder must
        /// already exist.
        /// </summary>
        public static void CreateAndWriteAllBytes(string aPath, byte[] aBytes)
        {
            System.IO.File.WriteAllBytes(aPath, aBytes);
        }

        /// <summary>
        /// Moves the file, replacing an older one at the destination.
        /// </summary>
        public static void Move(string aSourcePath, string aDestinationPath)
        {
            // The true argument lets the move overwrite an existing destination file instead of
            // throwing IOException.
            System.IO.File.Move(aSourcePath, aDestinationPath, true);
        }

        public static bool Exists(string aPath)
        {
            return System.IO.File.Exists(aPath);
        }

        public static void Delete(string aPath)
        {
            System.IO.File.Delete(aPath);
        }

        public static Stream OpenRead(string aPath)
        {
            return System.IO.File.OpenRead(aPath);
        }
    }

    public static class Directory
    {
        /// <summary>
        /// Also creates any missing parent folders, and does nothing when the folder already
        /// exists.
        /// </summary>
        public static void CreateDirectory(string aPath)
        {
            System.IO.Directory.CreateDirectory(aPath);
        }
    }
}
