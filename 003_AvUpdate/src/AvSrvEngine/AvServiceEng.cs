using System.IO;
using AvSrvEngine.Util;
using Setup;

namespace AvSrvEngine
{
    /// <summary>
    /// What the engine service shares with the update service and the app: its log and the lock on
    /// its definitions database.
    /// </summary>
    public static class AvServiceEng
    {
        public static readonly Log Log = new Log(Path.Combine(Installation.AppData, "AvServiceEng.log"), true);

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
    }
}
