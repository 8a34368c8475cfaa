/*
 * Carries a definitions update's progress and outcome to callbacks. Both types are Serializable so
 * they can cross the engine's callback channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AvSrvEngine;

namespace AvUpdate
{
    [Serializable]
    public class UpdateFinishedEventArgs : EventArgs
    {
        public UpdateFinishedEventArgs(List<DefinitionFile> files)
        {
            // A file whose download failed counts as Error, whatever its UpdateResult says.
            Result = files.Select(f => new KeyValuePair<string, UpdateResult>(f.FileName, f.DownloadSuccess ? f.UpdateResult : UpdateResult.Error)).ToList();
        }

        /// <summary>
        /// Each definition file's name with the result of its update.
        /// </summary>
        public List<KeyValuePair<string, UpdateResult>> Result { get; private set; }

        public bool IsUpdated
        {
            get { return Result.Any(pair => pair.Value == UpdateResult.Success); }
        }

        public bool IsError
        {
            // IsUpdated and IsError are independent: one Success plus one Canceled makes both
            // true.
            get { return Result.Any(pair => pair.Value == UpdateResult.Error || pair.Value == UpdateResult.Canceled); }
        }
    }

    [Serializable]
    public class UpdateProgressEventArgs : EventArgs
    {
        public string FileName { get; set; }

        public int PercentDone { get; set; }
    }
}
