using AvUpdate;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Timers;
using AvSrvEngine;
using AvSrvEngine.Util;
using Setup;
using Timer = System.Timers.Timer;

namespace UpdaterSvc
{
    public class UpdateManager : IDisposable
    {
        public const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;
        private const double NoTimerInterval = 9999;
        private const double ForceUpdateInterval = 1;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        private AvSrvEngine.Util.Log _log;
        private FileSystemWatcher _fileWatcher;
        private Timer _timer;
        private Timer _alertTimer;
        private static readonly string ErrUpdatePath = Installation.AppData + "\\engineload.err";
        public static readonly string StatusFilePath = Installation.AppData + "\\upstate.bin";
        private int _updateInterval = 360;
        private bool _updateOnStartup = false;

        public UpdateManager()
        {
#if !DEBUG
            // ukloni engineload.err, ako postoji
            FileOperation.SilentDelete(ErrUpdatePath);
            // ukloni upstate.bin, ako postoji
            FileOperation.SilentDelete(StatusFilePath);
#endif
            _log = new Log(Path.Combine(Installation.AppData, "UpdateService.log"), true);

            var options = GetOptions();

            if (options != null)
            {
                _updateInterval = options.DefinitionsUpdateInterval;
                _log.Write(string.Format("Timer interval: {0}.", _updateInterval), false);
            }
            else
            {
                _updateInterval = 360;
                _log.Write(string.Format("Timer will be initialized with default interval ({0}).", _updateInterval), false);
            }

            _timer = new Timer();
            _timer.Elapsed += OnTimeElapsed;

            if (options != null && DateTime.Now.Subtract(options.UpdateDate).TotalMinutes > _updateInterval && _updateInterval > 15)
            {
                _log.Write(string.Format("Interval expired (last update on {0}). New update will run in 15 minutes.", options.UpdateDate), false);
                _timer.Interval = 900000;
                _timer.Start();
                _updateOnStartup = true;
            }
            else
            {
                _timer.Interval = _updateInterval <= 0 ? NoTimerInterval : _updateInterval * 60 * 1000;
                
                if (_timer.Interval != NoTimerInterval)
                {
                    _timer.Start();
                    _log.Write("Timer started. Next timeout at: " + DateTime.Now.Add(TimeSpan.FromMinutes(_updateInterval)), false);
                }
            }

            _alertTimer = new Timer();
            _alertTimer.Interval = 60000;
            _alertTimer.Elapsed += OnAlertTimeElapsed;
            _alertTimer.Start();

            _log.Write("Creating watcher...", false);
            _fileWatcher = new FileSystemWatcher
                               {
                                   Path = Installation.AppData,
                                   NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                                   Filter = "AvSvc.settings",
                               };
            _fileWatcher.Changed += OnChanged;
            _fileWatcher.Created += OnChanged;
            _fileWatcher.EnableRaisingEvents = true;
            _log.Write("Watcher created. Events initialized.", false);

            _log.Write("Loading options...", false);
            _updateInterval = (options == null) ? 360 : options.DefinitionsUpdateInterval;
            _log.Write("Initializing timer with update interval (min): " + _updateInterval, false);
            _log.Write("Service started successfully.", false);
        }

        private void OnTimeElapsed(object sender, ElapsedEventArgs e)
        {
            bool locked = false;
            try
            {
                _log.Write("Starting update of definitions...", false);
                if (Installation.DatabasePath == null)
                {
                    _log.Write("No database location", false);
                    return;
                }

                bool isErrorFilePresent = File.Exists(ErrUpdatePath);

                var updater = new Updater(Installation.DatabasePath, LabelSetup.DatebaseUpdateCheck);
                if (!updater.IsUpdateAvailable() && !isErrorFilePresent)
                {
                    _log.Write("No update", false);
                    return;
                }

                _timer.Stop();
                if (_updateOnStartup)
                {
                    _timer.Interval = _updateInterval <= 0 ? NoTimerInterval : _updateInterval * 60 * 1000;
                    _updateOnStartup = false;
                }

                while (!AvServiceEng.Lock()) System.Threading.Thread.Sleep(1000);
                locked = true;

                if (!File.Exists(StatusFilePath))
                {
                    try
                    {
                        File.Create(StatusFilePath).Dispose();
                    }
                    catch {}
                }

                updater.UpdateProgress += OnUpdateProgress;
                updater.UpdateFinished += OnUpdateFinished;
                updater.UpdateDatabase(isErrorFilePresent);
            }
            catch (Exception ex)
            {
                _log.Write("Error during update", ex.ToString());
                if (!_timer.Enabled)
                {
                    if (locked) AvServiceEng.Unlock();
                    _timer.Start();
                }
            }
        }

        private void OnAlertTimeElapsed(object sender, ElapsedEventArgs e)
        {
            if (!File.Exists(ErrUpdatePath)) return;

            _log.Write(string.Format("Error ocured during last definitions download. Switching to alert state (trying to update every {0:F1} minutes)", ForceUpdateInterval), false);
            _timer.Interval = ForceUpdateInterval * 60 * 1000;
            _alertTimer.Stop();

            var db1 = Installation.DatabasePath + "\\1.adb";
            var db2 = Installation.DatabasePath + "\\2.adb";
            var db3 = Installation.DatabasePath + "\\3.adb";
            var db4 = Installation.DatabasePath + "\\4.adb";
            try
            {
                if (File.Exists(db1)) File.SetAttributes(db1, FileAttributes.Archive);
                if (File.Exists(db2)) File.SetAttributes(db2, FileAttributes.Archive);
                if (File.Exists(db3)) File.SetAttributes(db3, FileAttributes.Archive);
                if (File.Exists(db4)) File.SetAttributes(db4, FileAttributes.Archive);

                File.Delete(db1);
                File.Delete(db2);
                File.Delete(db3);
                File.Delete(db4);
            }
            catch {}

            OnTimeElapsed(sender, e);
        }

        private void OnUpdateFinished(object sender, UpdateFinishedEventArgs e)
        {
            FileOperation.SilentDelete(StatusFilePath);
            if (File.Exists(StatusFilePath))
            {
                try
                {
                    MoveFileEx(StatusFilePath, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                }
                catch {}
            }

            _log.Write("Update completed with result: ", false);
            foreach (var pair in e.Result)
            {
                _log.Write(pair.Key + " => " + pair.Value, false);
            }
            _log.Write("Next update at: " + DateTime.Now.Add(TimeSpan.FromMinutes(_updateInterval)), false);

            AvServiceEng.Unlock();
            _timer.Start();

            if (e.IsUpdated)
            {
                var options = GetOptions();
                if (options != null)
                {
                    _fileWatcher.EnableRaisingEvents = false;
                    options.UpdateDate = DateTime.Now;
                    options.LastUpdateResult = e.IsError ? UpdateResult.Error :
                        e.IsUpdated ? UpdateResult.Success : UpdateResult.NothingToUpdate;
                    _fileWatcher.EnableRaisingEvents = true;
                }
                
                try
                {
                    if (File.Exists(ErrUpdatePath))
                    {
                        // ako je update uspio, vrati _timer na regular mode
                        _timer.Interval = _updateInterval * 60 * 1000;
                    }

                    if (FileOperation.SilentDelete(ErrUpdatePath))
                    {
                        // ako je prethodno i pretalarm bio aktivan, vrati ga u stanje čekanja na novi update
                        _alertTimer.Start();
                    }
                } catch { }

                NotifyUpdate();
            }
        }

        private void OnUpdateProgress(object sender, UpdateProgressEventArgs e)
        {
            _log.Write(string.Format("{0} => {1}", e.FileName, e.PercentDone), false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            _fileWatcher.EnableRaisingEvents = false;

            _log.Write("Settings changed. Reloading DefinitionsUpdateInterval...", false);
            var options = GetOptions();

            if (options != null)
            {
                if (_updateInterval == options.DefinitionsUpdateInterval)
                {
                    _log.Write("DefinitionsUpdateInterval value is the same. No change is made.", false);
                }
                else
                {
                    _updateInterval = options.DefinitionsUpdateInterval;

                    _log.Write("DefinitionsUpdateInterval is updated to new value: " + _updateInterval, false);

                    if (!_updateOnStartup)
                    {
                        _timer.Interval = _updateInterval <= 0 ? NoTimerInterval : _updateInterval * 60 * 1000;
                        if (!_timer.Enabled && _timer.Interval != NoTimerInterval)
                        {
                            _timer.Start();
                        }

                        _log.Write("Timer restarted. Next timeout at: " + DateTime.Now.Add(TimeSpan.FromMinutes(_updateInterval)), false);
                    }
                }
            }
            else
            {
                _log.Write("Failed to read update intervall. No change to current interval is made. Current interval: " + _updateInterval, false);
            }

            _fileWatcher.EnableRaisingEvents = true;
        }

        public void NotifyUpdate()
        {
            var commandPath = Path.Combine(Installation.AppData, "command");
            try
            {
                _log.Write("Sending command to notify application that update has been performed.", false);
                File.WriteAllText(commandPath, "reload_engine");
            }
            catch (Exception ex)
            {
                _log.Write("NotifyUpdate(): Failed to create notify file", ex.Message);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _alertTimer.Dispose();
                _fileWatcher.Dispose();
                _log.Close();
            }
        }

        private IAvOptions GetOptions()
        {
            try
            {
                return AvOptionsFactory.Create();
            }
            catch (Exception ex)
            {
                _log.Write("Failed to create AvOptions", ex.ToString());
                return null;
            }
        }
    }
}
