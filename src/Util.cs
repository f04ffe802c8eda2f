using System;
using System.IO;

namespace implement
{
    public static class Util
    {
        public static DirectoryInfo CurrentDirectory => new DirectoryInfo(Directory.GetCurrentDirectory());

        /// <summary>
        /// True when no file is left at the path, whether it was deleted or never there; a missing
        /// file must count as deleted, or the first log is never rotated.
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryRename(string root, string fileName, string newName)
        {
            try
            {
                File.Move(Path.Combine(root, fileName), Path.Combine(root, newName));
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
