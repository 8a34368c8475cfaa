using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Setup;

namespace Helper
{
    public static class Helper
    {
        public static string AppData
        {
            get { return Installation.AppData; }
        }

        public static string ProgramDataFolder
        {
            get { return Installation.AppData; }
        }

        public static bool IsXp
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5; }
        }

        /// <summary>
        /// The download folder set in each Chrome profile's Preferences.
        /// </summary>
        public static List<string> GetChromeDownloadFolders()
        {
            var folders = new List<string>();
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
            if (!Directory.Exists(userData))
            {
                return folders;
            }

            foreach (string profile in Directory.GetDirectories(userData))
            {
                try
                {
                    string preferences = Path.Combine(profile, "Preferences");
                    if (!File.Exists(preferences))
                    {
                        continue;
                    }

                    var folder = (string)JObject.Parse(File.ReadAllText(preferences)).SelectToken("download.default_directory");
                    if (!string.IsNullOrEmpty(folder))
                    {
                        folders.Add(folder);
                    }
                }
                catch (Exception)
                {
                    // A profile whose preferences can't be read has no folder to add.
                }
            }
            return folders;
        }

        /// <summary>
        /// The download folder set in each Firefox profile's prefs.js.
        /// </summary>
        public static List<string> GetFirefoxDownloadFolders()
        {
            var folders = new List<string>();
            string profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
            if (!Directory.Exists(profiles))
            {
                return folders;
            }

            var downloadDir = new Regex(@"user_pref\(\s*""browser\.download\.dir""\s*,\s*""((?:[^""\\]|\\.)*)""\s*\)");
            foreach (string profile in Directory.GetDirectories(profiles))
            {
                string prefs = Path.Combine(profile, "prefs.js");
                if (!File.Exists(prefs))
                {
                    continue;
                }

                Match match = downloadDir.Match(File.ReadAllText(prefs));
                if (match.Success)
                {
                    folders.Add(Regex.Unescape(match.Groups[1].Value));
                }
            }
            return folders;
        }
    }
}
