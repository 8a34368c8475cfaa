using System;
using System.Collections.Generic;
using System.IO;

namespace AvSrvEngine
{
    /// <summary>
    /// The engine's state; Off (0) also stands for a state that can't be read.
    /// </summary>
    public enum AvState
    {
        Off = 0,
        Loading,
        Ready,
        Scanning,
        StoppingScan,
        Cleaning,
        Updating,
        CheckingSubscription,
        Error,
        ClosingApp
    }

    public enum ScanToPerform
    {
        Quick,
        Full,
        Custom
    }

    public enum RunTypes
    {
        Manual,
        Scheduled
    }

    public enum CleanAction
    {
        None,
        Clean,
        Quarantine,
        Delete
    }

    [Serializable]
    public class ScanType
    {
        public List<string> Folders = new List<string>();
        public ScanToPerform ScanToPerform;
    }

    /// <summary>
    /// A scanned file and the engine's answer for it.
    /// </summary>
    [Serializable]
    public class FileStatusData
    {
        public FileInfo FileDetails;
        public string ScanAnswer;
    }

    /// <summary>
    /// A file about to be scanned.
    /// </summary>
    [Serializable]
    public class PreScanFileData
    {
    }

    /// <summary>
    /// An item on the always-allowed list.
    /// </summary>
    [Serializable]
    public class ExcludedItem
    {
        public string Path;
    }
}
