using System.Collections.Generic;
using System.ComponentModel;

namespace AV.History
{
    public enum ItemType
    {
        Registry
    }

    public enum ScannerType
    {
        RecentFiles
    }

    /// <summary>
    /// A scan for traces of the user's activity: GetItems fills Items with the paths found and
    /// stops early when the worker is asked to cancel.
    /// </summary>
    abstract class ScannerBase
    {
        protected ScannerBase(BackgroundWorker worker)
        {
            Worker = worker;
            Items = new List<string>();
        }

        public BackgroundWorker Worker { get; private set; }

        public List<string> Items { get; private set; }

        public abstract ItemType TypeOfItem();

        public abstract ScannerType TypeOfScanner();

        public abstract bool GetItems();

        public abstract string ScannerName();

        /// <summary>
        /// Drops the hive's name from a key's full name, leaving the path relative to the hive.
        /// </summary>
        protected static string RemoveHeader(string keyName)
        {
            int separator = keyName.IndexOf('\\');
            return separator < 0 ? string.Empty : keyName.Substring(separator + 1);
        }
    }
}
