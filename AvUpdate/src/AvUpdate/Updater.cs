/*
 * Checks a server for newer versions of a fixed set of definition files and downloads them into a
 * database folder. Each file is checked by posting its name, local version and flags to a check
 * URL, and a reply starting with "1" carries a version and a download link. Full files are
 * downloaded one at a time with asynchronous WebClient downloads, while the working thread blocks
 * on a ManualResetEvent that the completion handler, or the progress handler after a cancel, sets.
 * Links ending in ".patch" are queued and fetched after the main loop. CancelUpdate sets a shared
 * volatile flag and cancels the active client, and every pass ends by raising UpdateFinished.
 */
using System;
using System.Linq;
using System.Threading;
using System.Net;
using System.IO;
using System.Collections.Specialized;
using AvSrvEngine;
using System.Collections.Generic;
using AvUpdate.Util;
using System.Threading.Tasks;
using Setup;

namespace AvUpdate
{
    public class Updater : IUpdater
    {       
        /// <summary>
        /// Volatile because CancelUpdate writes it on one thread while the download loop and the
        /// WebClient handlers read it on others.
        /// </summary>
        private volatile bool _isCancelled;
        /// <summary>
        /// Set to true only by UpdateDatabaseAsync and cleared in OnUpdateFinished, so a
        /// synchronous UpdateDatabase never marks the updater as running.
        /// </summary>
        private volatile bool _isRunning;
        private string _databaseCheckLink;
        private string _dbFolder;
        /// <summary>
        /// Holds the client that is currently downloading so that CancelUpdate can reach it; it is
        /// replaced for each file.
        /// </summary>
        private WebClient _webClient;

        public event EventHandler<UpdateFinishedEventArgs> UpdateFinished;
        public event EventHandler<UpdateProgressEventArgs> UpdateProgress;
        /// <summary>
        /// The order of this list sets the order of checking and downloading, and the order of
        /// segments in GetVersion.
        /// </summary>
        private List<DefinitionFile> _updateFiles = new List<DefinitionFile>();

        public Updater(string dbFolder, string databaseCheckLink)
        {
            Initialize(dbFolder, databaseCheckLink);
        }

        public Updater()
        {
            // Opens the log under the application data folder before any check or download writes
            // to it.
            Logger.Open(Installation.AppData + "\\updater.log", true);
            Initialize(Installation.DatabasePath, LabelSetup.DatebaseUpdateCheck);
        }

        private void Initialize(string dbFolder, string databaseCheckLink)
        {
            _databaseCheckLink = databaseCheckLink;
            _dbFolder = dbFolder;
            // Creating the folder up front gives the File.Exists checks and the downloads a valid
            // target directory.
            if (!Directory.Exists(_dbFolder))
            {
                Directory.CreateDirectory(_dbFolder);
            }

            _updateFiles.Add(new DefinitionFile(_dbFolder, "1.adb"));
            _updateFiles.Add(new DefinitionFile(_dbFolder, "2.adb"));
            _updateFiles.Add(new DefinitionFile(_dbFolder, "3.adb"));
            _updateFiles.Add(new DefinitionFile(_dbFolder, "4.adb"));
            _updateFiles.Add(new DefinitionFile(_dbFolder, "5.adb"));
            _updateFiles.Add(new DefinitionFile(_dbFolder, "6.adb"));
            _updateFiles.Add(new DefinitionFile(_dbFolder, "8.adb"));
        }

        /// <summary>
        /// A manual-reset event stays signaled until it is reset, so each download resets it before
        /// starting; otherwise WaitOne would return at once.
        /// </summary>
        EventWaitHandle _updateDoneEvent = new ManualResetEvent(false);
        /// <summary>
        /// Runs the whole check and download pass on the caller's thread and blocks until it ends.
        /// </summary>
        public UpdateResult UpdateDatabase(bool force = false)
        {
            _isCancelled = false;
            return UpdateFromOurServer(force);
        }

        /// <summary>
        /// Reset to 0 before each download so that a repeated percentage is skipped only within the
        /// same file.
        /// </summary>
        private int lastDownloadPercentage = 0;
        private UpdateResult UpdateFromOurServer(bool force = false)
        {
            var patchesToDownload = new List<string>();
            foreach (var file in _updateFiles)
            {
                // Each file is checked online once per instance unless force is set. A direct link
                // is requested when force is set or the local file is missing.
                if (!file.CheckedOnline || force)
                {
                    CheckForUpdateOnline(file, force || !File.Exists(Path.Combine(_dbFolder, file.FileName)));
                }

                // With force set, a download is attempted whatever the check said. An exception in
                // this block marks only this file as failed, and the loop goes on to the next
                // file.
                if (file.ShouldUpdate || force)
                {
                    try
                    {
                        _updateDoneEvent.Reset();
                        _webClient = new WebClient();
                        _webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
                        _webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;

                        // A patch link is split on '*', so "a.patch*b.patch" queues two URLs. The
                        // continue skips the direct download, but the finally block still disposes
                        // this client.
                        if (file.DownloadLink.EndsWith(".patch"))
                        {
                            patchesToDownload.AddRange(file.DownloadLink.Split('*'));
                            continue;
                        }

                        lastDownloadPercentage = 0;
                        // The "file" query value lets both handlers map the client back to its
                        // DefinitionFile.
                        _webClient.QueryString.Add("file", file.FileName);
                        _webClient.DownloadFileAsync(new Uri(file.DownloadLink), Path.Combine(_dbFolder, file.FileName));
                        // Blocks until webClient_DownloadFileCompleted sets the event, or until a
                        // progress report arrives after cancellation.
                        _updateDoneEvent.WaitOne();
                        // A cancel skips the remaining files, but the patch loop is still reached
                        // and UpdateFinished is still raised.
                        if (_isCancelled)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        file.DownloadSuccess = false;
                    }
                    finally
                    {
                        if (_webClient != null)
                        {
                            _webClient.Dispose();
                        }
                    }
                }
            }

            // One client is reused for every patch. QueryString is cleared first because Add on an
            // existing key appends a second value instead of replacing it.
            _webClient = new WebClient();
            _webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
            _webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;
            foreach(string patch in patchesToDownload)
            {
                if (_isCancelled)
                {
                    break;
                }
                _updateDoneEvent.Reset();
                lastDownloadPercentage = 0;
                string filename = Path.GetFileName(patch);
                _webClient.QueryString.Clear();
                _webClient.QueryString.Add("file", filename);
                _webClient.DownloadFileAsync(new Uri(patch), Path.Combine(_dbFolder, filename));
                _updateDoneEvent.WaitOne();
            }
            _webClient.Dispose();
            // Subscribers are notified before the result is computed, whatever the outcome,
            // cancellation included.
            OnUpdateFinished();

            // The result is Success only when every listed file reports DownloadSuccess; this
            // method itself never returns Canceled or NothingToUpdate.
            if (!_updateFiles.All(file => file.DownloadSuccess))
            {
                return UpdateResult.Error;
            }

            return UpdateResult.Success;
        }

        /// <summary>
        /// Returns at once and runs the pass on a thread-pool task; the return value is discarded,
        /// so callers learn the outcome only through UpdateFinished.
        /// </summary>
        public void UpdateDatabaseAsync(bool force)
        {
            Logger.Write("Updating database async: running task...", false);
            _isRunning = true;
            _isCancelled = false;
            Task.Factory.StartNew(() => UpdateFromOurServer(force));
            Logger.Write("Task started", false);
        }

        void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Releases the waiting loop right away instead of waiting for the completion event of
            // the cancelled download.
            if (IsCancelled)
            {
                _updateDoneEvent.Set();
                return;
            }

            WebClient wc = (WebClient)sender;
            string fileName = wc.QueryString["file"];

            // Only changes are reported and logged, so reports of 37, 37 and 38 raise progress
            // twice.
            if (lastDownloadPercentage != e.ProgressPercentage)
            {
                lastDownloadPercentage = e.ProgressPercentage;
                OnProgress(fileName, e.ProgressPercentage);
                if (fileName.EndsWith("patch"))
                {
                    // Patch downloads pause 100 ms for each percentage change, inside the progress
                    // handler.
                    Thread.Sleep(100);
                }
                Logger.Write(string.Format("Downloading \"{0}\": {1}% completed", fileName, e.ProgressPercentage), false); 
                if (e.ProgressPercentage == 100)
                {
                    Logger.Write("Finished.", false);
                }
            }
        }

        void webClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            UpdateResult result;
            // Cancelled takes precedence over Error when both are set.
            if (e.Cancelled)
            {
                result = UpdateResult.Canceled;
            }
            else if (e.Error != null)
            {
                result = UpdateResult.Error;
            }
            else
            {
                result = UpdateResult.Success;
            }

            string filename = ((WebClient)sender).QueryString["file"];
            // Every listed name ends in ".adb", so a completed patch matches no entry and only
            // releases the waiting loop.
            DefinitionFile file = _updateFiles.Find(f => f.FileName == filename);
            if (file != null)
            {
                file.DownloadFinished = true;
                file.UpdateResult = result;
            }

            // The event is set after the file's result is recorded, so the resumed loop sees that
            // state.
            _updateDoneEvent.Set();
            Logger.Write("Download completed with result: " + result, false);
        }

        public bool IsCancelled
        {
            get
            {
                return _isCancelled;
            }
        }

        public bool IsRunning
        {
            get 
            {
                return _isRunning;
            }
        }

        public void CancelUpdate()
        {
            // The flag is set before CancelAsync so that handlers raised by the cancellation
            // already see it.
            _isCancelled = true;
            if (_webClient != null)
            {
                _webClient.CancelAsync();
            }
        }

        /// <summary>
        /// Always queries the server for every file and asks for a direct link only where the local
        /// file is missing. The results mark the files as checked, so a later non-forced
        /// UpdateDatabase reuses them.
        /// </summary>
        public bool IsUpdateAvailable()
        {
            foreach (DefinitionFile file in _updateFiles)
            {
                var needsUpdate = !File.Exists(Path.Combine(_dbFolder, file.FileName));
                CheckForUpdateOnline(file, needsUpdate);
            }
            return _updateFiles.Any(f => f.ShouldUpdate);
        }

        private void CheckForUpdateOnline(DefinitionFile file, bool fileMissing, string alternateLink = null)
        {
            using (var client = new WebClient())
            {
                var values = new NameValueCollection();
                values["filename"] = file.FileName;
                values["version"] = file.LocalVersion.ToString();
                values["platform"] = "DESKTOP";
                values["labelid"] = LabelSetup.LabelId;
                values["forcelink"] = fileMissing ? "1" : "0";
                values["flevel"] = string.Format("{0}", file.Flevel);
                values["flag"] = "1";

                try
                {
                    byte[] responseArray = client.UploadValues(alternateLink != null ? alternateLink : _databaseCheckLink, values);
                    // Decodes with the system's default code page.
                    string result = System.Text.Encoding.Default.GetString(responseArray);
                    if (result.StartsWith("ERROR"))
                    {
                        // Caught by the general handler below, which leaves CheckedOnline false,
                        // so the next non-forced pass checks this file again.
                        throw new Exception("Check server error");
                    }

                    file.CheckedOnline = true;
                    bool needsUpdate = result.StartsWith("1");
                    if (needsUpdate)
                    {
                        var split = result.Split('|');
                        file.OnlineVersion = Convert.ToInt32(split[1]);
                        file.DownloadLink = split[2];
                    }
                    file.ShouldUpdate = needsUpdate;
                }
                catch (WebException wex)
                {
                    Logger.Write("CONNECTION FAILURE", wex.Message);
                    // On a name-resolution failure, the same request is sent again to a fixed
                    // alternate check address.
                    if (wex.Message.Contains("The remote name could not be resolved"))
                    {
                        CheckForUpdateOnline(file, fileMissing, "http://203.0.113.10/dbvercheck/check_f1.php");
                    }
                    else
                    {
                        // For other network failures, CheckedOnline stays as it was, so an
                        // unchecked file is queried again on the next pass.
                        file.ShouldUpdate = false;
                    }
                }
                catch(Exception ex)
                {
                    Logger.Write("ERROR: " + ex, false);
                    file.ShouldUpdate = false;
                }
            }
        }

        public DateTime LastUpdateTime
        {
            // Always returns DateTime.MinValue.
            get { return DateTime.MinValue; }
        }

        public string LocalDefinitionVersion
        {
            get { return GetVersion(true); }
        }

        public string OnlineDefinitionVersion
        {
            get { return GetVersion(false); }
        }

        /// <summary>
        /// Joins one version per file with dashes in list order, so seven files at version 3 give
        /// "3-3-3-3-3-3-3". The list always has seven entries, so trimming the trailing dash never
        /// meets an empty builder.
        /// </summary>
        public string GetVersion(bool isLocal)
        {
            var versions = new System.Text.StringBuilder();
            foreach (var file in _updateFiles)
            {
                versions.Append((isLocal) ? file.LocalVersion : file.OnlineVersion);
                versions.Append("-");
            }
            versions.Length--;
            return versions.ToString();
        }

        /// <summary>
        /// Handlers run on the updater's working thread, and _isRunning is cleared only after they
        /// return.
        /// </summary>
        protected virtual void OnUpdateFinished()
        {
            if (UpdateFinished != null)
            {
                UpdateFinished(this, new UpdateFinishedEventArgs(this._updateFiles));
            }
            _isRunning = false;
        }

        protected virtual void OnProgress(string fileName, int percent)
        {
            if (_isCancelled)//no need to trigger progress setting after cancel was pressed for calculation accuracy
            {
                return;
            }
            // Raised on whichever thread WebClient uses to deliver its progress event.
            if (UpdateProgress != null)
            {
                UpdateProgress(this, new UpdateProgressEventArgs { FileName = fileName, PercentDone = percent });
            }
        }
    }
}
