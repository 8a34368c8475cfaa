using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using AvSrvEngine.Util;
using Setup;

namespace AvSrvEngine
{
    /// <summary>
    /// What the engine service shares with the update service and the app: its log, the lock on
    /// its definitions database and the files through which they talk.
    /// </summary>
    public static class AvServiceEng
    {
        public static readonly Log Log = new Log(Path.Combine(Installation.AppData, "AvServiceEng.log"), true);

        /// <summary>
        /// Present while the engine service runs.
        /// </summary>
        public static readonly string StatusFilePath = Path.Combine(Installation.AppData, "avstatus.bin");

        /// <summary>
        /// The engine's state, an AvState as an Int32.
        /// </summary>
        public static readonly string CurrentStateFilePath = Path.Combine(Installation.AppData, "avstate.bin");

        /// <summary>
        /// The download folders that get extra protection, one a line.
        /// </summary>
        public static readonly string DownloadFolderListPath = Path.Combine(Installation.AppData, "downloadfolders.txt");

        private static readonly string LockPath = Path.Combine(Installation.AppData, "database.lock");
        private static readonly object Sync = new object();
        private static FileStream _lock;

        /// <summary>
        /// Takes the database lock; false while it is held, by this process or another.
        /// </summary>
        public static bool Lock()
        {
            lock (Sync)
            {
                if (_lock != null)
                {
                    return false;
                }

                try
                {
                    _lock = new FileStream(LockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }

        public static void Unlock()
        {
            lock (Sync)
            {
                if (_lock != null)
                {
                    _lock.Dispose();
                    _lock = null;
                }
            }
        }

        public static void SerializeValues<T>(string path, T values)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                new BinaryFormatter().Serialize(stream, values);
            }
        }
    }
}
