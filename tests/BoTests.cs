/*
 * Tests licence checks, backoffice settings and stats sending against a local server on port 8741.
 * Every test shares a StandIn whose Settings file is the server's settings answer and whose Record
 * file holds what was posted. Each test copies a fresh answer into place, then clears the licence
 * registry key and the app data files, so no test sees another's licence, cache or vars.
 */
using System;
using System.IO;
using Bo;
using Helper;
using Microsoft.Win32;
using Setup;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests sharing this collection run one at a time and get the same StandIn instance.
    /// </summary>
    [Collection("StandIn")]
    public class BoTests : IDisposable
    {
        private const string Key = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";
        private static readonly string LicenceKey = @"Software\" + LabelSetup.LabelNameNoSpace;
        private static readonly string Cache = Path.Combine(Installation.AppData, "UpdaterBackoffice.json");
        private static readonly string Vars = Path.Combine(Installation.AppData, "vars.txt");
        private readonly StandIn _standIn;

        public BoTests(StandIn standIn)
        {
            _standIn = standIn;
            // Overwrites any answer an earlier test deleted or replaced, then calls Dispose to
            // clear state left behind.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backoffice.json"), _standIn.Settings, true);
            Dispose();
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(LicenceKey, false);
            // "1" and "in2" are file names in app data that the licence checks read. The first is
            // shown in use below, where a key written to "1" counts as stored.
            foreach (string file in new[] { Cache, Vars, Path.Combine(Installation.AppData, "1"), Path.Combine(Installation.AppData, "in2") })
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// A well-formed key has 29 characters, with dashes after the 5th, 11th, 17th and 23rd.
        /// Both a missing character and a dash replaced by X fail the check.
        /// </summary>
        [Theory]
        [InlineData(Key, true)]
        [InlineData("ABCDE-FGHIJ-KLMNO-PQRST-UVWX", false)]
        [InlineData("ABCDEXFGHIJ-KLMNO-PQRST-UVWXY", false)]
        [InlineData("ABCDE-FGHIJ-KLMNOXPQRST-UVWXY", false)]
        public void AKeyHas29CharactersWithDashesAfterEachGroup(string key, bool wellFormed)
        {
            Assert.Equal(wellFormed, Registration.CheckKeyFormat(key));
        }

        [Fact]
        public void TheLicenceServerRefusesAKeyAndGivesNoDate()
        {
            Assert.False(Registration.OnlineCheckKey(Key));
            // Even with the key stored under "In", no expiration date is known, so
            // DateTime.MinValue is returned.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + LicenceKey, "In", Key);
            Assert.Equal(DateTime.MinValue, Registration.ExpirationDate());
        }

        [Fact]
        public void CheckIfRegisteredSaysWhatIsMissing()
        {
            string reason;
            Assert.False(Registration.CheckIfRegistered(out reason));
            Assert.Equal("No valid licence key stored in registry or file", reason);

            File.WriteAllText(Path.Combine(Installation.AppData, "1"), Key);
            Assert.False(Registration.CheckIfRegistered(out reason));
            Assert.Equal("No valid licence hash stored in registry or file", reason);

            Registry.SetValue(@"HKEY_CURRENT_USER\" + LicenceKey, "In2", "1234567890");
            Assert.False(Registration.CheckIfRegistered(out reason));
            Assert.Equal("The licence key cannot be used on this device.", reason);
        }

        [Fact]
        public void SettingsComeFromTheServerThenFromTheirEncryptedCache()
        {
            // The vars file content is appended to the buy link as its var parameter.
            File.WriteAllText(Vars, "partner7");
            var backoffice = new Backoffice(Key, true);

            Assert.Equal(14, Global.TrialWillLastDays);
            Assert.Equal("http://localhost:8741/buy/?var=partner7", Global.BuyLink);
            Assert.Equal("http://localhost:8741/installed", backoffice.InstallLink);
            string cache = File.ReadAllText(Cache);
            // The cache holds the settings in encrypted form, so neither a link nor the success
            // flag appears in its text.
            Assert.DoesNotContain("localhost", cache);
            Assert.DoesNotContain("JsonSuccess", cache);

            // With the server answer and vars gone, the values must come from the cache.
            // TrialWillLastDays is reset to 0 first, so seeing 14 again proves it was reloaded.
            File.Delete(_standIn.Settings);
            File.Delete(Vars);
            Global.TrialWillLastDays = 0;
            backoffice = new Backoffice(Key, true);

            Assert.Equal(14, Global.TrialWillLastDays);
            // Without the vars file, the buy link has no var parameter.
            Assert.Equal("http://localhost:8741/buy", Global.BuyLink);
            Assert.Equal("http://localhost:8741/uninstalled", backoffice.UninstallLink);
        }

        /// <summary>
        /// Null means no answer at all. The second case is an answer that reports failure, whose
        /// TrialWillLastDays of 5 must be ignored.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("{\"JsonSuccess\": false, \"TrialWillLastDays\": 5}")]
        public void WithoutServerSettingsOrCacheTheDefaultsHold(string answer)
        {
            File.Delete(_standIn.Settings);
            if (answer != null)
            {
                File.WriteAllText(_standIn.Settings, answer);
            }

            var backoffice = new Backoffice(Key, true);

            // These are the defaults: a 30-day enabled trial, an empty buy link, no install link,
            // and no cache written.
            Assert.Equal(30, Global.TrialWillLastDays);
            Assert.True(Global.Trialenabled);
            Assert.Equal(string.Empty, Global.BuyLink);
            Assert.Null(backoffice.InstallLink);
            Assert.False(File.Exists(Cache));
        }

        [Fact]
        public void StartupStatsArriveAtTheServer()
        {
            // Record is deleted first, so the file read below holds only this post.
            File.Delete(_standIn.Record);

            new AdditionalStats(AdditionalStats.WhatStats.StartupStats, false, "startup", "t1").Send(false);

            string posted = File.ReadAllText(_standIn.Record);
            // The post is form-encoded with label first. Each other field is checked together with
            // its surrounding ampersands, so a field with a longer value would not match.
            Assert.StartsWith("label=Startupstats&", posted);
            Assert.Contains("&srvVer=" + LabelSetup.LabelId + "&", posted);
            Assert.Contains("&hwid=" + FingerPrint.MachineId + "&", posted);
            Assert.Contains("&code=startup&", posted);
            Assert.Contains("&mac=" + Helper.Helper.GetMacAddress() + "&", posted);
            Assert.Contains("&logId=t1&", posted);
        }
    }
}
