using System.IO;

namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// Directory helpers that report failure instead of throwing.
    /// </summary>
    public static class DirectoryExtensions
    {
        /// <summary>
        /// Deletes the directory with its contents, if it exists, and creates it empty.
        /// </summary>
        public static bool Recreate(string path)
        {
            return Delete(path) && Directory.CreateDirectory(path).Exists;
        }

        /// <summary>
        /// Deletes the directory with its contents; true when it is gone.
        /// </summary>
        public static bool Delete(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
