using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using AvSrvEngine;
using Setup;
using UpdaterSvc;
using Xunit;

namespace Tests
{
    [Collection("StandIn")]
    public class UpdateManagerTests : IDisposable
    {
        private static readonly string Command = Path.Combine(Installation.AppData, "command");
        private static readonly string ErrorFile = Path.Combine(Installation.AppData, "engineload.err");
        private static readonly string LogPath = Path.Combine(Installation.AppData, "UpdateService.log");
        private readonly UpdateManager _manager;
        private readonly long _logStart;

        public UpdateManagerTests(StandIn standIn)
        {
            // Each test starts from version 3 on the server and an empty local database, so the
            // first tick always has something to fetch.
            standIn.Serve(3);
            if (Directory.Exists(Installation.DatabasePath))
            {
                Directory.Delete(Installation.DatabasePath, true);
            }
            File.Delete(Command);
            // Sets a 360-minute interval and a fresh update date, which
            // AnEngineLoadErrorForcesAFullUpdateAndThenClears expects the timer to return to.
            File.WriteAllText(AvOptions.FilePath, "DefinitionsUpdateInterval=360\nUpdateDate=" + DateTime.Now.ToString("o"));
            _logStart = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
            _manager = new UpdateManager();
        }

        public void Dispose()
        {
            _manager.Dispose();
        }

        private void Call(string handler)
        {
            // The handlers are private event handlers, so both arguments, sender and event args,
            // are passed as null.
            typeof(UpdateManager).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_manager, new object[] { null, null });
        }

        private string Log()
        {
            // Opened with ReadWrite and Delete sharing so the log can be read while the manager
            // still holds it open for writing.
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(_logStart, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        private double TimerInterval()
        {
            // Reads the private _timer field to see the interval the manager actually scheduled.
            var timer = (System.Timers.Timer)typeof(UpdateManager).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_manager);
            return timer.Interval;
        }

        [Fact]
        public void ATickWaitsForTheLockThenUpdatesRecordsAndNotifies()
        {
            // Holding the engine lock first shows that the tick blocks on it. After 1.5 seconds
            // the tick must still be running, and it must finish within 30 seconds of Unlock.
            Assert.True(AvServiceEng.Lock());
            Task tick = Task.Run(() => Call("OnTimeElapsed"));
            Thread.Sleep(1500);
            Assert.False(tick.IsCompleted);
            AvServiceEng.Unlock();
            Assert.True(tick.Wait(30000));

            // A finished update writes the reload_engine command, logs each file's result, records
            // success and a current update date, removes the status file and releases the lock
            // again.
            Assert.Equal("reload_engine", File.ReadAllText(Command));
            Assert.Contains("5.adb => Success", Log());
            var options = new AvOptions();
            Assert.Equal(UpdateResult.Success, options.LastUpdateResult);
            Assert.True(DateTime.Now - options.UpdateDate < TimeSpan.FromMinutes(1));
            Assert.False(File.Exists(UpdateManager.StatusFilePath));
            Assert.True(AvServiceEng.Lock());
            AvServiceEng.Unlock();

            // A second tick against an unchanged server must log No update and write no new
            // command.
            File.Delete(Command);
            Call("OnTimeElapsed");
            Assert.Contains("No update", Log());
            Assert.False(File.Exists(Command));
        }

        [Fact]
        public void AChangedIntervalInTheSettingsResetsTheTimer()
        {
            File.WriteAllText(AvOptions.FilePath, "DefinitionsUpdateInterval=5");
            // The manager picks up the rewritten options on its own, so the test polls the log up
            // to 100 times at 100 ms, about 10 seconds.
            for (int i = 0; i < 100 && !Log().Contains("updated to new value: 5"); i++)
            {
                Thread.Sleep(100);
            }

            Assert.Contains("DefinitionsUpdateInterval is updated to new value: 5", Log());
            // Minutes become milliseconds: 5 × 60 × 1000 = 300000.
            Assert.Equal(5 * 60 * 1000, TimerInterval());
        }

        [Fact]
        public void AnEngineLoadErrorForcesAFullUpdateAndThenClears()
        {
            // The first tick fills the database at version 3. 5.adb is then overwritten, and an
            // empty error file stands for an engine load failure.
            Call("OnTimeElapsed");
            File.WriteAllText(Path.Combine(Installation.DatabasePath, "5.adb"), "stale");
            File.WriteAllText(ErrorFile, "");
            File.Delete(Command);

            Call("OnAlertTimeElapsed");

            Assert.Contains("Switching to alert state", Log());
            // The alert handler must replace the damaged file with the full 20003-byte version 3
            // copy, delete the error file and write a command.
            Assert.Equal(20003, new FileInfo(Path.Combine(Installation.DatabasePath, "5.adb")).Length);
            Assert.False(File.Exists(ErrorFile));
            Assert.True(File.Exists(Command));
            Assert.Equal(UpdateResult.Success, new AvOptions().LastUpdateResult);
            // After recovery the timer is back at the configured 360 minutes, 360 × 60 × 1000 =
            // 21600000 ms.
            Assert.Equal(360 * 60 * 1000, TimerInterval());
        }

        [Fact]
        public void TheInstallerNamesTheServiceAfterTheEngine()
        {
            var installer = new WinServiceInstaller();
            // The second installer in the list is taken as the service installer. Its name is a
            // fixed prefix followed by LabelSetup.LabelName.
            var service = (ServiceInstaller)installer.Installers[1];
            Assert.Equal("AvUpdSrv " + LabelSetup.LabelName, service.ServiceName);
        }
    }
}
