using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AvSrvEngine;
using AvUpdate;
using Setup;
using Xunit;

namespace Tests
{
    [Collection("StandIn")]
    public class UpdaterTests
    {
        private readonly StandIn _standIn;
        private readonly string _folder = StandIn.NewFolder();
        private readonly List<string> _progress = new List<string>();
        private readonly List<UpdateFinishedEventArgs> _finished = new List<UpdateFinishedEventArgs>();

        public UpdaterTests(StandIn standIn)
        {
            _standIn = standIn;
            _standIn.Serve(3);
        }

        private Updater NewUpdater(string link = null)
        {
            // With no link given, the updater uses the configured check link.
            // AServerErrorOrNoServerMeansNoUpdate passes a different one.
            var updater = new Updater(_folder, link ?? LabelSetup.DatebaseUpdateCheck);
            updater.UpdateProgress += (sender, e) => _progress.Add(e.FileName);
            updater.UpdateFinished += (sender, e) => _finished.Add(e);
            return updater;
        }

        [Fact]
        public void FillsAFreshFolderAndThenLeavesItAlone()
        {
            Updater updater = NewUpdater();
            Assert.True(updater.IsUpdateAvailable());
            Assert.Equal(UpdateResult.Success, updater.UpdateDatabase(false));

            foreach (string name in StandIn.Files)
            {
                Assert.Equal(20003, new FileInfo(Path.Combine(_folder, name)).Length);
            }
            // Progress may fire several times per file. Distinct keeps the first-seen order, so
            // each file must be reported once, in the order of Files.
            Assert.Equal(StandIn.Files, _progress.Distinct());
            UpdateFinishedEventArgs finished = Assert.Single(_finished);
            Assert.True(finished.IsUpdated);
            Assert.False(finished.IsError);
            Assert.All(finished.Result, pair => Assert.Equal(UpdateResult.Success, pair.Value));
            // One version number per file, seven files at version 3.
            Assert.Equal("3-3-3-3-3-3-3", updater.LocalDefinitionVersion);

            _progress.Clear();
            Updater second = NewUpdater();
            // A second updater on the already filled folder finds nothing new, reports no progress
            // and raises a finish event with IsUpdated false. _finished[1] is that second event.
            Assert.False(second.IsUpdateAvailable());
            Assert.Equal(UpdateResult.Success, second.UpdateDatabase(false));
            Assert.Empty(_progress);
            Assert.False(_finished[1].IsUpdated);
            Assert.Equal("3-3-3-3-3-3-3", second.GetVersion(true));
            Assert.Equal("0-0-0-0-0-0-0", second.GetVersion(false));
        }

        [Fact]
        public void AnOlderCopyOfTheOptionsKeepsWhatAnotherWroteSince()
        {
            // One copy is loaded before a second copy writes UpdateDate. The stale copy then
            // changes only ApEnabled, and a fresh load must show both changes.
            File.WriteAllText(AvOptions.FilePath, "UpdateDate=2026-12-01T00:00:00");
            var older = new AvOptions();
            new AvOptions().UpdateDate = new DateTime(2026, 12, 2);
            older.ApEnabled = false;

            var options = new AvOptions();
            Assert.Equal(new DateTime(2026, 12, 2), options.UpdateDate);
            Assert.False(options.ApEnabled);
        }

        [Fact]
        public void ForceDownloadsAgain()
        {
            NewUpdater().UpdateDatabase(false);
            _progress.Clear();

            // Passing true makes the updater fetch every file again even though the folder is
            // already current.
            Assert.Equal(UpdateResult.Success, NewUpdater().UpdateDatabase(true));
            Assert.Equal(StandIn.Files, _progress.Distinct());
        }

        [Fact]
        public void APatchLinkFetchesEachPatchByName()
        {
            NewUpdater().UpdateDatabase(false);
            // The server moves 2.adb to version 4 and adds two patch files named after the file,
            // its new version and a letter.
            _standIn.Publish("2.adb", 4);
            File.WriteAllText(Path.Combine(_standIn.Definitions, "2.adb.4a.patch"), "first");
            File.WriteAllText(Path.Combine(_standIn.Definitions, "2.adb.4b.patch"), "second");

            NewUpdater().UpdateDatabase(false);

            Assert.Equal("first", File.ReadAllText(Path.Combine(_folder, "2.adb.4a.patch")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(_folder, "2.adb.4b.patch")));
            // Both patches arrive under their own names, while 2.adb keeps its 20003-byte version
            // 3 body rather than the 20004-byte full file.
            Assert.Equal(20003, new FileInfo(Path.Combine(_folder, "2.adb")).Length);
        }

        [Fact]
        public void AServerErrorOrNoServerMeansNoUpdate()
        {
            // With the served files gone, the updater must report no update. Pointing it at port 1
            // on the local host must also give false rather than throw.
            foreach (string name in StandIn.Files)
            {
                File.Delete(Path.Combine(_standIn.Definitions, name));
            }
            Assert.False(NewUpdater().IsUpdateAvailable());
            Assert.False(NewUpdater("http://localhost:1/check").IsUpdateAvailable());
        }

        [Fact]
        public void UpdateDatabaseAsyncFinishesByItself()
        {
            Updater updater = NewUpdater();
            var done = new ManualResetEvent(false);
            updater.UpdateFinished += (sender, e) => done.Set();

            updater.UpdateDatabaseAsync(false);

            // The finish event must arrive within 30 seconds.
            Assert.True(done.WaitOne(30000));
            Assert.True(_finished[0].IsUpdated);
            // IsRunning may still be true when the finish event fires, so it is polled for up to 5
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => !updater.IsRunning, 5000));
        }

        [Fact]
        public void CancelUpdateStopsTheRun()
        {
            Updater updater = NewUpdater();
            bool cancel = true;
            // The handler cancels on the first progress report, so only 1.adb is reported and
            // 2.adb is never written, yet exactly one finish event is raised.
            updater.UpdateProgress += (sender, e) => { if (cancel) updater.CancelUpdate(); };

            updater.UpdateDatabase(false);

            Assert.Equal(new[] { "1.adb" }, _progress.Distinct());
            Assert.False(File.Exists(Path.Combine(_folder, "2.adb")));
            Assert.Single(_finished);

            // The cancelled download ends by itself; the next run on the same updater fetches all.
            Thread.Sleep(500);
            cancel = false;
            // With cancel cleared, the same updater completes. The last file, 8.adb, reaching
            // 20003 bytes shows the whole set was fetched.
            Assert.Equal(UpdateResult.Success, updater.UpdateDatabase(false));
            Assert.Equal(20003, new FileInfo(Path.Combine(_folder, "8.adb")).Length);
        }

        [Fact]
        public void CancelWhilePatchesDownloadFetchesNoFurtherPatch()
        {
            NewUpdater().UpdateDatabase(false);
            _standIn.Publish("2.adb", 4);
            // 4 << 20 is 4194304 bytes, large enough that the first patch is still downloading
            // when the cancelling progress handler runs.
            File.WriteAllBytes(Path.Combine(_standIn.Definitions, "2.adb.4a.patch"), new byte[4 << 20]);
            File.WriteAllText(Path.Combine(_standIn.Definitions, "2.adb.4b.patch"), "second");
            Updater updater = NewUpdater();
            updater.UpdateProgress += (sender, e) => updater.CancelUpdate();

            updater.UpdateDatabase(false);

            Assert.Contains("2.adb.4a.patch", _progress);
            Assert.False(File.Exists(Path.Combine(_folder, "2.adb.4b.patch")));
            // _finished also holds the event from the initial filling run, so two events means the
            // cancelled run finished exactly once.
            Assert.Equal(2, _finished.Count);
        }
    }
}
