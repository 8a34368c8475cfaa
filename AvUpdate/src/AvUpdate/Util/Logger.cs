/*
 * Holds one process-wide Log that Open replaces. Writes made before the first Open are dropped.
 */
using AvSrvEngine.Util;

namespace AvUpdate.Util
{
    /// <summary>
    /// The updater's log; until Open is called, writes go nowhere.
    /// </summary>
    public static class Logger
    {
        private static Log _log;

        public static void Open(string path, bool append)
        {
            // The new log is built before the old one is closed, so an Open that throws keeps the
            // current log.
            Log log = new Log(path, append);
            if (_log != null)
            {
                _log.Close();
            }
            _log = log;
        }

        public static void Write(string message, bool isError)
        {
            // The log is read once into a local. If Open closes that log meanwhile, Log drops the
            // write instead of failing.
            Log log = _log;
            if (log != null)
            {
                log.Write(message, isError);
            }
        }

        public static void Write(string title, string details)
        {
            Log log = _log;
            if (log != null)
            {
                log.Write(title, details);
            }
        }
    }
}
