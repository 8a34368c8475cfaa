/*
 * Client side of the engine's duplex named-pipe channel. The class implements the callback
 * contract, so the engine's one-way reports land here and are forwarded to whatever handlers are
 * hooked on its events. Outgoing calls go through _contract, which Connect creates. Each wrapper
 * tries once, then on any exception reconnects and retries once. Bulky arguments are written to
 * files in Helper.AppData, and only the path crosses the pipe. A 5-second timer watches the
 * engine's status file and the pipe state, reconnecting when needed, and GetState reads the
 * engine's state file instead of the pipe.
 */
namespace Helper.Proxy
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.ServiceModel;
    using System.Timers;
    using AvSrvEngine;
    using Core;
    using Setup;
    using Tools;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class AvServiceProxy : IServiceCallback, IDisposable
    {
        public delegate void CleanCompletedDelegate(string file);

        public delegate void CleanFileCompletedDelegate(FileStatusData data);

        public delegate void ReportFileStatusDataDelegate(FileStatusData data);

        public delegate void ReportPreScanFileDataDelegate(PreScanFileData data);

        public delegate void ReportProgressDelegate(string file, int percentCompleted);

        public delegate void SavapiChangedStateDelegate(AvState state);

        /// <summary>
        /// A System.Timers.Timer, so CheckStatusFile runs on a thread-pool thread. The handler
        /// stops and restarts the timer, so ticks never overlap.
        /// </summary>
        private readonly Timer _serviceWatchdog = new Timer(5000);

        /// <summary>
        /// Null until Connect creates it; every later Connect replaces it. All call wrappers go
        /// through it.
        /// </summary>
        private IAvServiceEng _contract;

        private DuplexChannelFactory<IAvServiceEng> _pipeFactory;

        /// <summary>
        /// The last state seen by OnAvStateChanged, which compares against it to drop repeats.
        /// AbortScan also sets it locally.
        /// </summary>
        public AvState AvState;

        /// <summary>
        /// Scan clears this list and Clean serializes it to CleaningPath. The list is public, and
        /// nothing in this class adds to it.
        /// </summary>
        public List<FileStatusData> FoundIssues = new List<FileStatusData>();

        /// <summary>
        /// The log's size in bytes when the proxy was built. Only RollOutLog reads it, and Trace
        /// never adds to it, so rollover depends on that size alone.
        /// </summary>
        private int _logLength;

        /// <summary>
        /// These are backing fields for the events below, not field-like events, so UpdateDatabase,
        /// SetGlobalEvent and the Reset methods can replace or clear them.
        /// </summary>
        private ReportPreScanFileDataDelegate _onPreScan;

        private ReportFileStatusDataDelegate _onReportFileStatusData;

        private ReportFileStatusDataDelegate _onReportApFileStatusData;

        private SavapiChangedStateDelegate _onSavapiChangedState;

        private ReportProgressDelegate _onAvReportProgress;

        private ReportProgressDelegate _onQuarantineRestoreProgress;

        private CleanCompletedDelegate _onAvCleanCompleted;

        private CleanFileCompletedDelegate _onAvCleanFileCompleted;

        private Action _onHistoryCompleted;

        private Action _onEngineReloaded;

        private Action<bool> _onQuarantineUpdated;

        private Action<AvUpdate.UpdateFinishedEventArgs> _onUpdateDatabaseFinished;

        private Action<AvUpdate.UpdateProgressEventArgs> _onUpdateDatabaseProgress;

        public AvServiceProxy()
        {
            _serviceWatchdog.Elapsed += CheckStatusFile;
            // The constructor never calls Connect, so the first connection comes from the first
            // tick 5 seconds later, or from the first call wrapper.
            _serviceWatchdog.Start();
            CommunicationManager.Clear();

            var info = new FileInfo(LogPath);
            // Taken before RollOutLog compares it with 1 MB, which is 1,048,576 bytes. A
            // 2,000,000-byte log is copied aside and emptied; a 500,000-byte one is left alone.
            _logLength = info.Exists ? (int)info.Length : 0;
            if (File.Exists(LogPath))
            {
                RollOutLog(1024 * 1024);
            }
        }

        /// <summary>
        /// Static readonly fields are set before any instance constructor runs, so LogPath is ready
        /// when the constructor reads it. Each list file is rewritten by the call that uses it.
        /// </summary>
        public static readonly string QuarantineList = Path.Combine(Helper.AppData, "list1.txt");

        public static readonly string HistoryList = Path.Combine(Helper.AppData, "list2.txt");

        public static readonly string AlwaysAllowedList = Path.Combine(Helper.AppData, "list3.txt");

        public static readonly string CleaningPath = Path.Combine(Helper.AppData, "list4.txt");

        /// <summary>
        /// Unlike the list files, the log sits in Helper.ProgramDataFolder, and RollOutLog keeps
        /// its numbered copies beside it.
        /// </summary>
        public static readonly string LogPath = Helper.ProgramDataFolder + @"\log.txt";

        public event ReportPreScanFileDataDelegate PreScan
        {
            add { _onPreScan += value; }
            remove { _onPreScan -= value; }
        }

        public event ReportFileStatusDataDelegate ReportFileStatusData
        {
            add { _onReportFileStatusData += value; }
            remove { _onReportFileStatusData -= value; }
        }

        public event ReportFileStatusDataDelegate ReportApFileStatusData
        {
            add { _onReportApFileStatusData += value; }
            remove { _onReportApFileStatusData -= value; }
        }

        public event SavapiChangedStateDelegate SavapiChangedState
        {
            add { _onSavapiChangedState += value; }
            remove { _onSavapiChangedState -= value; }
        }

        public event ReportProgressDelegate ReportProgress
        {
            add { _onAvReportProgress += value; }
            remove { _onAvReportProgress -= value; }
        }

        public event ReportProgressDelegate QuarantineRestoreProgress
        {
            add { _onQuarantineRestoreProgress += value; }
            remove { _onQuarantineRestoreProgress -= value; }
        }

        public event CleanCompletedDelegate CleanCompleted
        {
            add { _onAvCleanCompleted += value; }
            remove { _onAvCleanCompleted -= value; }
        }

        public event CleanFileCompletedDelegate CleanFileCompleted
        {
            add { _onAvCleanFileCompleted += value; }
            remove { _onAvCleanFileCompleted -= value; }
        }

        public event Action HistoryCompleted
        {
            add { _onHistoryCompleted += value; }
            remove { _onHistoryCompleted -= value; }
        }

        public event Action EngineReloaded
        {
            add { _onEngineReloaded += value; }
            remove { _onEngineReloaded -= value; }
        }

        public event Action<bool> QuarantineUpdated
        {
            add { _onQuarantineUpdated += value; }
            remove { _onQuarantineUpdated -= value; }
        }

        public event Action<AvUpdate.UpdateFinishedEventArgs> UpdateDatabaseFinished
        {
            add { _onUpdateDatabaseFinished += value; }
            remove { _onUpdateDatabaseFinished -= value; }
        }

        public event Action<AvUpdate.UpdateProgressEventArgs> UpdateDatabaseProgress
        {
            add { _onUpdateDatabaseProgress += value; }
            remove { _onUpdateDatabaseProgress -= value; }
        }

        public string DefinitionsVersion
        {
            get
            {
                // Try to preemptively avoid remoting if possible
                if (Global.Settings.DatabaseVersion != 0)
                {
                    return Global.Settings.DatabaseVersion.ToString();
                }
                // Falls back to the remote call, which gives an empty string only when its
                // reconnect fails.
                return GetDefinitionsVersion();
            }
        }

        public bool IsValidForScan
        {
            get
            {
                // Checked before the state file is touched, so an expired, unregistered copy never
                // reads it.
                if (!Global.IsRegistered && Global.TrialExpired)
                {
                    Trace("This copy of AV is not registered and the trial has expired");
                    return false;
                }

                // Goes through Global.Proxy's GetState, which reads the state file. Any state not
                // excluded below counts as ready. For example, Updating makes this false and logs
                // "AV State is invalid:Updating", while StoppingScan passes.
                AvState state = Global.Proxy.GetState();
                bool isValid = state != AvState.ClosingApp
                               && state != AvState.Updating
                               && state != AvState.CheckingSubscription
                               && state != AvState.Off
                               && state != AvState.Loading
                               && state != AvState.Error;
                if (!isValid)
                {
                    Trace("AV State is invalid:" + state);
                }

                return isValid;
            }
        }

        private void CheckStatusFile(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped first so the waits or a Connect below cannot overlap the next
            // tick. Every path starts it again.
            _serviceWatchdog.Stop();

            // Without the status file the pipe state is not checked, so every tick calls Connect
            // even if the pipe is open.
            if (!File.Exists(AvServiceEng.StatusFilePath))
            {
                Connect();
            }
            else
            {
                if (PipeState == CommunicationState.Opened)
                {
                    _serviceWatchdog.Start();
                    return;
                }

                if (PipeState == CommunicationState.Opening)
                {
                    // Polls once a second for as long as the channel stays Opening, holding this
                    // timer thread.
                    while (PipeState == CommunicationState.Opening)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    _serviceWatchdog.Start();
                    return;
                }

                // A null _contract reads as Closed, so this branch is also where the first
                // connection is made once the status file exists.
                if (PipeState == CommunicationState.Closed)
                {
                    Connect();
                    _serviceWatchdog.Start();
                    return;
                }

                if (PipeState == CommunicationState.Closing)
                {
                    // Waits, polling once a second, until the channel finishes closing.
                    while (PipeState != CommunicationState.Closed)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    Connect();
                }

                // PipeState is read again here, so if the Connect in the Closing branch left the
                // channel Created or Faulted, another Connect follows.
                if (PipeState == CommunicationState.Created || PipeState == CommunicationState.Faulted)
                {
                    Connect();
                }
            }

            _serviceWatchdog.Start();
        }

        public bool IsConnected
        {
            // Only Opened counts. Created, Opening and the rest all report not connected.
            get { return PipeState == CommunicationState.Opened; }
        }

        /// <summary>
        /// Opens the log, appends one line and closes it again for each message. The stamp uses the
        /// current culture's short date and long time.
        /// </summary>
        private void Trace(string message)
        {
            try
            {
                using (TextWriter writer = new StreamWriter(LogPath, true))
                {
                    writer.WriteLine("[" + DateTime.Now.ToShortDateString() + "-" + DateTime.Now.ToLongTimeString() + "]: " + message);
                }
            }
            catch
            {
                // Not advised to ignore, but needed because this method logs to the log file
            }
        }

        public bool Connect()
        {
            if (!Global.IsRegistered && Global.TrialExpired)
            {
                // Disable AntiPhishing
                Global.Settings.ApEnabled = false;
            }

            Trace("Connecting to the remoting object for the first time");
            // Aborts the old factory before a new one is built, so each Connect starts with a
            // fresh factory and channel.
            CloseFactory();
            _pipeFactory = new DuplexChannelFactory<IAvServiceEng>(this, new NetNamedPipeBinding(NetNamedPipeSecurityMode.None), new EndpointAddress("net.pipe://localhost/" + LabelSetup.LabelNameNoSpace));
            _pipeFactory.Faulted += PipeFactoryFaulted;

            try
            {
                // List folders that should get extra security. (e.g. files that are allowed to create in same folder
                // even though they are malware.)
                List<string> folders = new List<string>();
                // When Helper.IsXp is true the desktop and personal folders are listed; otherwise
                // the Downloads folder is. Browser download folders from Helper are appended
                // after.
                if (Helper.IsXp)
                {
                    folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                    folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                }
                else
                {
                    folders.Add(SpecialFolders.GetPath(SpecialFolder.Downloads));
                }

                foreach (string downloadFolder in Helper.GetChromeDownloadFolders())
                {
                    // Duplicates are skipped by exact, case-sensitive string match.
                    if (folders.Contains(downloadFolder))
                    {
                        continue;
                    }
                    folders.Add(downloadFolder);
                }

                foreach (string downloadFolder in Helper.GetFirefoxDownloadFolders())
                {
                    if (!folders.Contains(downloadFolder))
                    {
                        folders.Add(downloadFolder);
                    }
                }

                // The list is written one path per line, before the channel exists. If the write
                // fails, the catch below makes Connect return false.
                File.WriteAllLines(AvServiceEng.DownloadFolderListPath, folders);

                Trace("Creating the communication channel");
                // CreateChannel returns a channel in the Created state; the first call on it,
                // Subscribe, opens it.
                _contract = _pipeFactory.CreateChannel();
                Trace("Subscribing to the remoting object");
                // Sends a fresh Guid on every connect. Subscribe reports failure as false rather
                // than throwing.
                bool result = Subscribe();

                Trace(result ? "Subscribed successfully!" : "Failed subscribing!");

                if (!result)
                {
                    return false;
                }

                //set for the first time
                OnAvStateChanged(_contract.GetState());

                Trace("Updating screen");

                // After the initial state, options are requested from the engine through
                // Global.Proxy, and then Global.Settings reloads.
                Global.Proxy.GetOptions();
                Global.Settings.Load();

                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends in false. PipeFactoryFaulted or the next watchdog tick will
                // try again.
                Trace("Could not connect to the Engine. Exception throwed. " + ex.Message);
                return false;
            }
        }

        private void CloseFactory()
        {
            if (_pipeFactory != null)
            {
                // The handler is detached before Abort so the discarded factory can no longer call
                // PipeFactoryFaulted and start another Connect.
                _pipeFactory.Faulted -= PipeFactoryFaulted;
                // Abort drops the factory at once instead of waiting for a graceful close.
                _pipeFactory.Abort();
            }
        }

        private void PipeFactoryFaulted(object sender, EventArgs e)
        {
            Trace("Connection faulted! Trying to reconnect!");
            // A channel that is open or opening is left alone. Otherwise the whole Connect
            // sequence runs again, on whatever thread raised Faulted.
            if (_contract != null && ((IClientChannel)_contract).State == CommunicationState.Opened)
            {
                return;
            }

            if (_contract != null && ((IClientChannel)_contract).State == CommunicationState.Opening)
            {
                return;
            }

            this.Connect();
        }

        public CommunicationState PipeState
        {
            get
            {
                // A proxy that has never connected reads as Closed, which the watchdog answers
                // with Connect.
                if (_contract == null)
                {
                    return CommunicationState.Closed;
                }
                return ((IClientChannel)_contract).State;
            }
        }

        public bool Subscribe()
        {
            try
            {
                // Before the first Connect, _contract is null. The NullReferenceException is
                // caught and reported as false, like any other failure.
                return _contract.Subscribe(Guid.NewGuid());
            }
            catch (Exception ex)
            {
                Trace("Subscribe Exception: " + ex.Message);
                return false;
            }
        }

        public void SetApEnable(bool enable)
        {
            try
            {
                _contract.SetApEnabled(enable);
            }
            catch
            {
                // Every wrapper below has this shape: one attempt, then on any exception one
                // Connect and one retry. If Connect fails, the call is dropped silently. If the
                // retry throws, the exception reaches the caller. A null _contract before the
                // first connection also lands here, so the first call connects.
                if (Connect())
                {
                    this._contract.SetApEnabled(enable);
                }
            }
        }

        /// <summary>
        /// Serializes FoundIssues to CleaningPath first and sends only the path. The retry after a
        /// reconnect reuses the same file.
        /// </summary>
        public void Clean()
        {
            // Save all data to disk before passing information about cleaning props/files/folders

            AvServiceEng.SerializeValues(CleaningPath, FoundIssues);

            try
            {
                _contract.Clean(CleaningPath);
            }
            catch
            {
                if (Connect())
                {
                    this._contract.Clean(CleaningPath);
                }
            }
        }

        public void CleanFile(FileStatusData data)
        {
            try
            {
                _contract.CleanFile(data);
            }
            catch
            {
                if (Connect())
                {
                    this._contract.CleanFile(data);
                }
            }
        }

        public void Scan(ScanType scanType, RunTypes runType)
        {
            // With no folders nothing is sent, and FoundIssues keeps its previous contents.
            if (scanType.Folders.Count == 0)
            {
                return;
            }

            // Cleared before the remote call. ScanFolder returns nothing, so what it finds can
            // only come back through the callbacks.
            FoundIssues.Clear();

            try
            {
                _contract.ScanFolder(scanType.Folders, scanType.ScanToPerform, runType);
            }
            catch
            {
                if (Connect())
                    _contract.ScanFolder(scanType.Folders, scanType.ScanToPerform, runType);
            }
        }

        public FileStatusData ScanFile(string filePath, RunTypes runType, CleanAction action)
        {
            try
            {
                return _contract.ScanFile(filePath, runType, action);
            }
            catch
            {
                if (Connect())
                {
                    return _contract.ScanFile(filePath, runType, action);
                }
            }

            // Reached only when the reconnect fails; a retry that fails throws instead.
            return null;
        }

        public void Unsubscribe()
        {
            try
            {
                _contract.UnSubscribe();
            }
            catch
            {
                // If the channel is down, Connect subscribes again just so that new subscription
                // can be dropped.
                if (Connect())
                {
                    this._contract.UnSubscribe();
                }
            }
        }

        public void AbortScan()
        {
            // Raised locally before the engine is asked, so listeners see StoppingScan at once. If
            // the engine then reports the same state, it is dropped as a repeat.
            OnAvStateChanged(AvState.StoppingScan);

            try
            {
                _contract.AbortScan();
            }
            catch
            {
                if (Connect())
                {
                    this._contract.AbortScan();
                }
            }
        }

        public void Dispose()
        {
            // Disposed first so no new tick reconnects while the channel is torn down. Unsubscribe
            // may still reconnect once before CloseFactory aborts the factory.
            _serviceWatchdog.Dispose();
            Unsubscribe();
            CloseFactory();
        }

        public void SetOptions(string path)
        {
            try
            {
                _contract.SetOptions(path);
            }
            catch
            {
                if (Connect())
                {
                    _contract.SetOptions(path);
                }
            }
        }

        public void GetOptions()
        {
            try
            {
                _contract.GetOptions();
            }
            catch
            {
                if (Connect())
                {
                    _contract.GetOptions();
                }
            }
        }

        public void UpdateAlwaysAllowed(List<ExcludedItem> items)
        {
            // An empty list sends an empty string and does not write AlwaysAllowedList.
            if (items.Count == 0)
            {
                try
                {
                    _contract.UpdateAlwaysAllowed("");
                }
                catch
                {
                    if (Connect())
                    {
                        this._contract.UpdateAlwaysAllowed("");
                    }
                }
                return;
            }

            // Serialize the information and then pass it along.
            BinaryFormatter formatter = new BinaryFormatter();
            try
            {
                // FileMode.Create replaces the previous list. BinaryFormatter writes the whole
                // List<ExcludedItem>, so ExcludedItem has to be serializable. If writing fails,
                // the engine is never called.
                using (FileStream str = new FileStream(AlwaysAllowedList, FileMode.Create, FileAccess.Write))
                {
                    formatter.Serialize(str, items);
                }
            }
            catch (IOException ex)
            {
                Trace("IO exeption when serializing: " + ex.Message);
                return;
            }
            catch (Exception ex)
            {
                Trace(ex.ToString());
                return;
            }
            try
            {
                _contract.UpdateAlwaysAllowed(AlwaysAllowedList);
            }
            catch
            {
                if (Connect())
                {
                    this._contract.UpdateAlwaysAllowed(AlwaysAllowedList);
                }
            }
        }

        public void RestoreFromQuarantine(IEnumerable<string> items)
        {
            try
            {
                // Overwrites QuarantineList with one path per line. If the write fails, the engine
                // call is skipped.
                using (StreamWriter writer = new StreamWriter(QuarantineList))
                {
                    foreach (string item in items)
                    {
                        writer.WriteLine(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace("Failed at restoring from quarantine! " + ex.Message);
                return;
            }

            try
            {
                _contract.RestoreFromQuarantine(QuarantineList);
            }
            catch
            {
                if (Connect())
                {
                    this._contract.RestoreFromQuarantine(QuarantineList);
                }
            }
        }

        public void DeleteFromQuarantine(IEnumerable<string> items)
        {
            try
            {
                // Shares QuarantineList with RestoreFromQuarantine; each call rewrites the file
                // before naming it to the engine.
                using (StreamWriter writer = new StreamWriter(QuarantineList))
                {
                    foreach (string item in items)
                    {
                        writer.WriteLine(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace("Failed at deleting from quarantine! " + ex.Message);
                return;
            }

            try
            {
                _contract.DeleteFromQuarantine(QuarantineList);
            }
            catch
            {
                if (Connect())
                {
                    this._contract.DeleteFromQuarantine(QuarantineList);
                }
            }
        }

        public void DeleteFromHistory(IEnumerable<string> items)
        {
            try
            {
                // Writes one entry per line to HistoryList, then sends only its path.
                using (StreamWriter writer = new StreamWriter(HistoryList))
                {
                    foreach (string item in items)
                    {
                        writer.WriteLine(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace("Failed at deleting from history! " + ex.Message);
                return;
            }

            try
            {
                _contract.DeleteFromHistory(HistoryList);
            }
            catch
            {
                if (Connect())
                {
                    this._contract.DeleteFromHistory(HistoryList);
                }
            }
        }

        /// <summary>
        /// The On... methods are the callback contract. The engine calls them one-way, and each one
        /// passes the data on to the matching event's handlers if any are hooked.
        /// </summary>
        public void OnAvPreScan(PreScanFileData data)
        {
            if (_onPreScan != null)
            {
                _onPreScan(data);
            }
        }

        public void OnAvReportFileStatusData(FileStatusData fileStatus)
        {
            if (_onReportFileStatusData != null)
            {
                _onReportFileStatusData(fileStatus);
            }

            // Every reported file is traced by name and scan answer, whether or not a handler is
            // hooked.
            Trace(string.Format("Found file: {0} ANSWER: {1}", fileStatus.FileDetails.Name, fileStatus.ScanAnswer));
        }

        public void OnAvApReportFileStatusData(FileStatusData fileStatus)
        {
            if (_onReportApFileStatusData != null)
            {
                _onReportApFileStatusData(fileStatus);
            }

            Trace(string.Format("Found file: {0} ANSWER: {1}", fileStatus.FileDetails.Name, fileStatus.ScanAnswer));
        }

        public void OnHistoryCompleted()
        {
            if (_onHistoryCompleted != null)
            {
                _onHistoryCompleted();
            }
        }

        public void OnQuarantineUpdated(bool metadataExists)
        {
            if (_onQuarantineUpdated != null)
            {
                _onQuarantineUpdated(metadataExists);
            }
        }

        public void OnQuarantineRestoreProgress(string originalFilePath, int percentCompleted)
        {
            if (_onQuarantineRestoreProgress != null)
            {
                _onQuarantineRestoreProgress(originalFilePath, percentCompleted);
            }
        }

        /// <summary>
        /// The call is accepted and ignored.
        /// </summary>
        public void OnWatchdogReset()
        {
        }

        public void OnAvStateChanged(AvState state)
        {
            // Repeats are dropped, so only a change updates AvState and raises SavapiChangedState.
            // Connect's first GetState therefore fires the event only if the state differs from
            // the one held.
            if (state == AvState)
            {
                return;
            }
            AvState = state;

            if (_onSavapiChangedState != null)
            {
                _onSavapiChangedState(state);
            }
        }

        public void OnAvReportProgress(string file, int percentCompleted)
        {
            if (_onAvReportProgress != null)
            {
                _onAvReportProgress(file, percentCompleted);
            }
        }

        public void OnAvCleanCompleted(string path)
        {
            if (_onAvCleanCompleted != null)
            {
                _onAvCleanCompleted(path);
            }
        }

        public void OnAvCleanFileCompleted(FileStatusData data)
        {
            if (_onAvCleanFileCompleted != null)
            {
                _onAvCleanFileCompleted(data);
            }
        }

        public void ResetEvents()
        {
            // Clears only the scan-related handlers. AP, quarantine, history, clean, update and
            // reload handlers stay hooked.
            _onPreScan = null;
            _onReportFileStatusData = null;
            _onSavapiChangedState = null;
            _onAvReportProgress = null;
        }

        public void ResetEventsForCleaning()
        {
            _onAvCleanCompleted = null;
            _onAvCleanFileCompleted = null;
        }

        public void SetGlobalEvent(ReportFileStatusDataDelegate reportData)
        {
            // Uses assignment, not +=, so any handlers added through ReportApFileStatusData are
            // replaced by this one.
            _onReportApFileStatusData = reportData;
        }

        public void UpdateDatabase(Action<AvUpdate.UpdateProgressEventArgs> onProgress, Action<AvUpdate.UpdateFinishedEventArgs> onFinished)
        {
            // Assigned, not added: the latest caller's handlers replace earlier ones, and they are
            // in place before the engine can report back.
            _onUpdateDatabaseProgress = onProgress;
            _onUpdateDatabaseFinished = onFinished;

            try
            {
                _contract.UpdateDatabase();
            }
            catch
            {
                if (Connect())
                    _contract.UpdateDatabase();
            }
        }

        public void OnUpdateDatabaseProgress(AvUpdate.UpdateProgressEventArgs args)
        {
            if (_onUpdateDatabaseProgress != null)
            {
                _onUpdateDatabaseProgress(args);
            }
        }

        public void OnUpdateDatabaseCompleted(AvUpdate.UpdateFinishedEventArgs args)
        {
            if (_onUpdateDatabaseFinished != null)
            {
                _onUpdateDatabaseFinished(args);
            }
        }

        public void ReloadEngine()
        {
            try
            {
                _contract.ReloadEngine();
            }
            catch
            {
                if (Connect())
                {
                    _contract.ReloadEngine();
                }
            }
        }

        public void OnEngineReloaded()
        {
            if (_onEngineReloaded != null)
            {
                _onEngineReloaded();
            }
        }

        /// <summary>
        /// When the log's size at construction is over the given size, copies the log to the next
        /// numbered name and empties it. Any exception is swallowed.
        /// </summary>
        private void RollOutLog(int size)
        {
            try
            {
                if (_logLength > size)
                {
                    string fileName = Path.GetFileNameWithoutExtension(LogPath);
                    string ext = Path.GetExtension(LogPath);
                    int finalCount = 0;
                    // Lists every file beside the log whose name is the log's base name followed
                    // by a dot, including the live log.
                    foreach (var file in Directory.GetFiles(Path.GetDirectoryName(LogPath), fileName + ".?*"))
                    {
                        // Minimum 1 char string - a number (\d)
                        int startIndex = file.LastIndexOf('.') - 1;
                        // Steps left over the digits just before the last dot. For log.3.txt this
                        // leaves "3.txt", cut at the dot to "3". For log.txt no digit is found,
                        // the cut leaves no characters, and TryParse leaves count at 0.
                        while (Char.IsNumber(file[startIndex]))
                        {
                            startIndex--;
                        }
                        string number = file.Substring(startIndex + 1);
                        number = number.Remove(number.IndexOf('.'));
                        int count = 0;
                        Int32.TryParse(number, out count);
                        if (finalCount < count)
                        {
                            finalCount = count;
                        }
                    }
                    // With log.txt, log.1.txt and log.3.txt present, the highest number is 3, so
                    // the copy goes to log.4.txt. Gaps are never refilled.
                    finalCount++;
                    string fullName = Path.GetDirectoryName(LogPath) + "\\" + fileName + "." + finalCount + ext;
                    // Copies before truncating, so the old lines already sit in the numbered file
                    // when the live log is emptied.
                    File.Copy(LogPath, fullName, true);
                    File.WriteAllText(LogPath, String.Empty);
                    _logLength = 0;
                }
            }
            catch
            {
            }
        }

        public string GetDefinitionsVersion()
        {
            try
            {
                return _contract.GetDefinitionsVersion();
            }
            catch
            {
                if (Connect())
                {
                    return _contract.GetDefinitionsVersion();
                }
            }
            // Reached only when the reconnect fails; a retry that fails throws instead.
            return "";
        }

        public AvState GetState()
        {
            try
            {
                // Reads the engine's state file rather than the pipe, so it answers even while
                // disconnected. The first four bytes are an Int32 in this machine's byte order,
                // cast to AvState with no range check.
                byte[] data = File.ReadAllBytes(AvServiceEng.CurrentStateFilePath);
                int state = BitConverter.ToInt32(data, 0);
                return (AvState)state;
            }
            catch (Exception ex)
            {
                Trace("Could not read status file: " + ex.Message);
                // A missing or locked file, or one shorter than four bytes, yields Off, which
                // IsValidForScan rejects.
                return AvState.Off;
            }
        }
    }
}
