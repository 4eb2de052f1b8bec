using System.IO;

namespace Universal.Common
{
    /// <summary>
    /// Helpers for file attributes and deleting
    /// </summary>
    public static class FileHelper
    {
        public static void RemoveAttribute(string path, FileAttributes attributes)
        {
            // Attributes are read and then written back, so a missing file throws.
            File.SetAttributes(path, File.GetAttributes(path) & ~attributes);
        }

        public static void EnsureAttribute(string path, FileAttributes attributes)
        {
            File.SetAttributes(path, File.GetAttributes(path) | attributes);
        }

        /// <summary>
        /// Deletes the file if it exists, also when it is read-only, hidden or a system file.
        /// </summary>
        public static void Delete(string path)
        {
            // A missing file is not an error.
            if (File.Exists(path))
            {
                // File.Delete throws on a read-only file, so these flags are cleared first.
                RemoveAttribute(path, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                File.Delete(path);
            }
        }
    }
}
