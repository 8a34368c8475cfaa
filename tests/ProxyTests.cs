/*
 * Tests AvServiceProxy without a running engine, through the files it shares with the engine and
 * through reflection on its private watchdog timer and pipe factory. Each test creates its proxy
 * through NewProxy, which also publishes it in Global.Proxy, so Dispose knows which watchdog to
 * stop. Dispose also removes created folders and the state file, and resets the licence flags to
 * unregistered with an expired trial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using AvSrvEngine;
using Helper;
using Helper.Proxy;
using Setup;
using Xunit;

namespace Tests
{
    [Collection("StandIn")]
    public class ProxyTests : IDisposable
    {
        /// <summary>
        /// Folders created by a test, deleted recursively in Dispose.
        /// </summary>
        private readonly List<string> _cleanUp = new List<string>();
        /// <summary>
        /// The latest proxy only. Creating a second one replaces it, so a test that creates two
        /// must call Dispose in between.
        /// </summary>
        private AvServiceProxy _proxy;

        private AvServiceProxy NewProxy()
        {
            _proxy = new AvServiceProxy();
            Global.Proxy = _proxy;
            return _proxy;
        }

        public void Dispose()
        {
            // The watchdog would go on reconnecting for the rest of the run.
            ((System.Timers.Timer)Field(_proxy, "_serviceWatchdog")).Dispose();
            foreach (string folder in _cleanUp)
            {
                Directory.Delete(folder, true);
            }
            File.Delete(AvServiceEng.CurrentStateFilePath);
            // Resets to unregistered with an expired trial, under which IsValidForScan is always
            // false.
            Global.IsRegistered = false;
            Global.TrialExpired = true;
        }

        /// <summary>
        /// Reads a private instance field by name. This throws if no field of that name exists.
        /// </summary>
        private static object Field(AvServiceProxy proxy, string name)
        {
            return typeof(AvServiceProxy).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy);
        }

        /// <summary>
        /// The proxy writes its cleaning and allowed lists with BinaryFormatter, so they are read
        /// back the same way.
        /// </summary>
        private static object Deserialize(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }

        private static void WriteState(AvState state)
        {
            File.WriteAllBytes(AvServiceEng.CurrentStateFilePath, BitConverter.GetBytes((int)state));
        }

        [Fact]
        public void GetStateReadsTheStateFileAndIsOffWithoutOne()
        {
            AvServiceProxy proxy = NewProxy();
            // Without a state file, GetState reports Off.
            File.Delete(AvServiceEng.CurrentStateFilePath);
            Assert.Equal(AvState.Off, proxy.GetState());
            WriteState(AvState.Scanning);
            Assert.Equal(AvState.Scanning, proxy.GetState());
        }

        /// <summary>
        /// Scanning is valid only when the user is registered or the trial has not expired, and the
        /// state is Ready. For example, registered but Updating gives false.
        /// </summary>
        [Theory]
        [InlineData(false, true, AvState.Ready, false)]
        [InlineData(false, false, AvState.Ready, true)]
        [InlineData(true, true, AvState.Ready, true)]
        [InlineData(true, false, AvState.Updating, false)]
        [InlineData(true, false, AvState.Off, false)]
        public void IsValidForScanNeedsALicenceOrTrialAndAnIdleEngine(bool registered, bool trialExpired, AvState state, bool valid)
        {
            AvServiceProxy proxy = NewProxy();
            Global.IsRegistered = registered;
            Global.TrialExpired = trialExpired;
            WriteState(state);
            Assert.Equal(valid, proxy.IsValidForScan);
        }

        [Fact]
        public void ConnectListsTheDownloadFoldersOfTheBrowsersAndLogsWhyItFailed()
        {
            string chrome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google");
            string firefox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla");
            _cleanUp.Add(chrome);
            _cleanUp.Add(firefox);
            string chromeProfile = Directory.CreateDirectory(Path.Combine(chrome, "Chrome", "User Data", "Profile 1")).FullName;
            // Chrome's default_directory is taken as written from the profile's Preferences JSON.
            File.WriteAllText(Path.Combine(chromeProfile, "Preferences"), "{\"download\":{\"default_directory\":\"/data/chrome downloads\"}}");
            string firefoxProfile = Directory.CreateDirectory(Path.Combine(firefox, "Firefox", "Profiles", "x1.default")).FullName;
            // The doubled backslashes of the JS string in prefs.js must come out as single ones.
            File.WriteAllText(Path.Combine(firefoxProfile, "prefs.js"), "user_pref(\"browser.download.dir\", \"C:\\\\Users\\\\me\\\\Saved\");\n");

            // No engine is running, so Connect fails. It still writes the folder list: the user's
            // Downloads first, then Chrome's folder, then Firefox's.
            Assert.False(NewProxy().Connect());

            Assert.Equal(new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), "/data/chrome downloads", @"C:\Users\me\Saved" },
                File.ReadAllLines(AvServiceEng.DownloadFolderListPath));
            Assert.Contains("Could not connect to the Engine", File.ReadAllText(AvServiceProxy.LogPath));
        }

        [Fact]
        public void AWatchdogTickKeepsWatchingAndEachReconnectClosesTheLastFactory()
        {
            AvServiceProxy proxy = NewProxy();
            // With an empty status file in place, the watchdog handler is invoked as a timer tick
            // would invoke it, with null sender and arguments. The timer must stay enabled
            // afterwards.
            File.WriteAllText(AvServiceEng.StatusFilePath, "");
            try
            {
                typeof(AvServiceProxy).GetMethod("CheckStatusFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(proxy, new object[] { null, null });
            }
            finally
            {
                File.Delete(AvServiceEng.StatusFilePath);
            }
            Assert.True(((System.Timers.Timer)Field(proxy, "_serviceWatchdog")).Enabled);

            // The tick created a pipe factory. The next Connect must close it before making its
            // own.
            var first = (ICommunicationObject)Field(proxy, "_pipeFactory");
            proxy.Connect();
            Assert.Equal(CommunicationState.Closed, first.State);
        }

        [Fact]
        public void AQuarantineListThatCannotBeWrittenIsNotHandedOn()
        {
            AvServiceProxy proxy = NewProxy();
            File.Delete(AvServiceProxy.QuarantineList);
            // Making the list path a directory means the list cannot be written. Neither call may
            // then create a pipe factory, so nothing is sent to the engine.
            Directory.CreateDirectory(AvServiceProxy.QuarantineList);
            _cleanUp.Add(AvServiceProxy.QuarantineList);

            proxy.RestoreFromQuarantine(new[] { "/tmp/eicar.com" });
            Assert.Null(Field(proxy, "_pipeFactory"));
            proxy.DeleteFromQuarantine(new[] { "/tmp/eicar.com" });
            Assert.Null(Field(proxy, "_pipeFactory"));
        }

        [Fact]
        public void CleanAndUpdateAlwaysAllowedHandTheirListsOnInFiles()
        {
            AvServiceProxy proxy = NewProxy();
            // Clean writes FoundIssues to CleaningPath, keeping each file's details and its scan
            // answer.
            proxy.FoundIssues.Add(new FileStatusData { FileDetails = new FileInfo("/tmp/eicar.com"), ScanAnswer = "Infected" });
            proxy.Clean();
            proxy.UpdateAlwaysAllowed(new List<ExcludedItem> { new ExcludedItem { Path = "/opt/tool.exe" } });

            var cleaning = (List<FileStatusData>)Deserialize(AvServiceProxy.CleaningPath);
            Assert.Equal("eicar.com", Assert.Single(cleaning).FileDetails.Name);
            Assert.Equal("Infected", cleaning[0].ScanAnswer);
            var allowed = (List<ExcludedItem>)Deserialize(AvServiceProxy.AlwaysAllowedList);
            Assert.Equal("/opt/tool.exe", Assert.Single(allowed).Path);
        }

        [Fact]
        public void OnAvStateChangedRaisesOncePerChange()
        {
            AvServiceProxy proxy = NewProxy();
            var states = new List<AvState>();
            proxy.SavapiChangedState += states.Add;

            proxy.OnAvStateChanged(AvState.Scanning);
            // A repeated state raises nothing, so only the two real changes are recorded.
            proxy.OnAvStateChanged(AvState.Scanning);
            proxy.OnAvStateChanged(AvState.Ready);

            Assert.Equal(new[] { AvState.Scanning, AvState.Ready }, states.ToArray());
        }

        [Fact]
        public void ALogPastOneMegabyteIsRolledOver()
        {
            // Old rolled logs are removed first, so the numbering below starts at 1.
            foreach (string old in Directory.GetFiles(Installation.AppData, "log.*.txt"))
            {
                File.Delete(old);
            }
            // One byte over 1 MiB is enough to trigger rollover when a proxy is created.
            File.WriteAllText(AvServiceProxy.LogPath, new string('x', 1024 * 1024 + 1));
            NewProxy();
            // Stops the first proxy's watchdog before the second proxy replaces it.
            Dispose();
            File.WriteAllText(AvServiceProxy.LogPath, new string('y', 1024 * 1024 + 1));
            NewProxy();

            // The first roll keeps its full size as log.1.txt. The second roll goes to log.2.txt
            // instead of shifting log.1, and the live log is left empty.
            Assert.Equal(1024 * 1024 + 1, new FileInfo(Path.Combine(Installation.AppData, "log.1.txt")).Length);
            Assert.StartsWith("y", File.ReadAllText(Path.Combine(Installation.AppData, "log.2.txt")));
            Assert.Equal(0, new FileInfo(AvServiceProxy.LogPath).Length);
        }
    }
}
