using System;
using System.IO;

namespace Setup
{
    /// <summary>
    /// Where the label keeps its files on this machine.
    /// </summary>
    public static class Installation
    {
        /// <summary>
        /// The label's data folder, shared by the update service and the app.
        /// </summary>
        public static readonly string AppData = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LabelSetup.LabelNameNoSpace)).FullName;

        /// <summary>
        /// The definitions folder.
        /// </summary>
        public static readonly string DatabasePath = Path.Combine(AppData, "Database");
    }
}
