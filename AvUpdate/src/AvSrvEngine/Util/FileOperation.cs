using System.IO;

namespace AvSrvEngine.Util
{
    public static class FileOperation
    {
        /// <summary>
        /// Deletes the file if it is there; never throws. True when a file was deleted.
        /// </summary>
        public static bool SilentDelete(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
