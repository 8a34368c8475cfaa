/*
 * Writes timestamped lines to a text file that stays open for the object's life. Both Write
 * overloads format a line and pass it to WriteLine, which shares one lock with Close. After Close,
 * every write is silently dropped.
 */
using System;
using System.IO;

namespace AvSrvEngine.Util
{
    /// <summary>
    /// A text log: each line stamped with the time; an error line is marked as such.
    /// </summary>
    public class Log
    {
        private readonly object _sync = new object();
        private StreamWriter _writer;

        public Log(string path, bool append)
        {
            // FileStream does not create folders, so the log's folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Append keeps earlier lines and Create truncates them. The share flags let others
            // read, write or delete the file while it is open. AutoFlush pushes each line into the
            // file at once.
            var stream = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _writer = new StreamWriter(stream) { AutoFlush = true };
        }

        public void Write(string message, bool isError)
        {
            WriteLine((isError ? "ERROR: " : string.Empty) + message);
        }

        public void Write(string title, string details)
        {
            WriteLine(title + ": " + details);
        }

        public void Close()
        {
            lock (_sync)
            {
                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }
            }
        }

        private void WriteLine(string line)
        {
            lock (_sync)
            {
                if (_writer != null)
                {
                    // Each line starts with the local time, as yyyy-MM-dd HH:mm:ss in brackets.
                    _writer.WriteLine("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, line);
                }
            }
        }
    }
}
