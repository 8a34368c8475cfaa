/*
 * Collects facts about the machine and the current user for the helper: folders, browser download
 * folders, the network adapter address, culture, version, elevation and OS. It also reads and
 * writes small per-user registry values. Chrome and Firefox profiles are scanned from their
 * standard per-user folders. The registry helpers build their key paths from LabelSetup names, so
 * the same value always lands under the same key. The one shared file is vars.txt under
 * Installation.AppData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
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
            // Any NT release with major version 5 counts, so the check holds for the whole 5.x
            // family, not just one release.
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

            // Every subfolder is tried as a profile; folders without a Preferences file are
            // skipped.
            foreach (string profile in Directory.GetDirectories(userData))
            {
                try
                {
                    string preferences = Path.Combine(profile, "Preferences");
                    if (!File.Exists(preferences))
                    {
                        continue;
                    }

                    // SelectToken yields null when the setting is absent, and the cast keeps it
                    // null, so such profiles add nothing.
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

            // Group 1 captures the quoted value, allowing backslash escapes inside it; only the
            // first match in a file is used.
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
                    // Unescape turns the JavaScript escapes back into a path, e.g. "C:\\Downloads"
                    // in prefs.js becomes C:\Downloads.
                    folders.Add(Regex.Unescape(match.Groups[1].Value));
                }
            }
            return folders;
        }

        /// <summary>
        /// The address of the first working network adapter, as hex digits; empty when there is none.
        /// </summary>
        public static string GetMacAddress()
        {
            // Loopback adapters and adapters with no hardware address are dropped. OrderBy is
            // stable, so adapters that are up come first and keep their enumeration order; a down
            // adapter is used only when none is up.
            PhysicalAddress address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0)
                .OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                .Select(n => n.GetPhysicalAddress())
                .FirstOrDefault();
            // PhysicalAddress.ToString gives uppercase hex with no separators, e.g. 001A2B3C4D5E.
            return address == null ? string.Empty : address.ToString();
        }

        /// <summary>
        /// Escapes a value for a MySQL string literal.
        /// </summary>
        public static string MySqlEscape(string value)
        {
            if (value == null)
            {
                return null;
            }

            // The class matches NUL, both quote marks, backspace, newline, carriage return, tab,
            // Ctrl-Z and backslash; each is replaced by a backslash sequence.
            return Regex.Replace(value, @"[\x00'""\b\n\r\t\x1a\\]", match =>
            {
                switch (match.Value)
                {
                    case "\0": return "\\0";
                    case "\b": return "\\b";
                    case "\n": return "\\n";
                    case "\r": return "\\r";
                    case "\t": return "\\t";
                    case "\x1a": return "\\Z";
                    // Quotes and backslash just gain a leading backslash: O'Neil becomes O\'Neil.
                    default: return "\\" + match.Value;
                }
            });
        }

        /// <summary>
        /// The two-letter language of the user's culture; null for the invariant culture.
        /// </summary>
        public static string MyCultureInfo()
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            // The invariant culture would otherwise report the pseudo-language "iv".
            return culture.Equals(CultureInfo.InvariantCulture) ? null : culture.TwoLetterISOLanguageName;
        }

        public static bool Is64BitOS
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static Version ApplicationVersion
        {
            // GetEntryAssembly is null when managed code is hosted from unmanaged code; the
            // version of this library's own assembly is used then.
            get { return (Assembly.GetEntryAssembly() ?? typeof(Helper).Assembly).GetName().Version; }
        }

        public static string ApplicationVersionStr
        {
            get { return ApplicationVersion.ToString(); }
        }

        /// <summary>
        /// The label vars the installer left in AppData\vars.txt; null when there are none.
        /// </summary>
        public static string ReadVarsFromFile()
        {
            string path = Path.Combine(AppData, "vars.txt");
            if (!File.Exists(path))
            {
                return null;
            }

            // Surrounding whitespace is trimmed, so a file holding only whitespace counts as
            // having no vars.
            string vars = File.ReadAllText(path).Trim();
            return vars.Length == 0 ? null : vars;
        }

        public static bool IsAdmin
        {
            // With UAC, a process that is not elevated does not report the Administrator role even
            // for an admin account.
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>
        /// The installer's mark, kept beside InstallYear and InstallMonth; null when there is none.
        /// </summary>
        public static int? GetMark()
        {
            object mark = Registry.GetValue(InstallerKey, "Mark", null);
            // Convert.ToInt32 accepts a DWORD or a numeric string; a non-numeric string value
            // throws.
            return mark == null ? (int?)null : Convert.ToInt32(mark);
        }

        /// <summary>
        /// Keeps the last answer of the online licence check for when the back office can't be reached.
        /// </summary>
        public static void SaveRegistrationOffline(bool registered)
        {
            // Passing an int stores a DWORD, and SetValue creates the key if it does not exist
            // yet.
            Registry.SetValue(LicenceKey, "Offline", registered ? 1 : 0);
        }

        public static bool TryReadRegistrationOffline()
        {
            object registered = Registry.GetValue(LicenceKey, "Offline", null);
            // A missing key or value, or anything other than 1, reads as not registered.
            return registered != null && Convert.ToInt32(registered) == 1;
        }

        private static string InstallerKey
        {
            // The per-user key for the company and label, e.g.
            // HKEY_CURRENT_USER\Software\<company>\<label>.
            get { return string.Format(@"HKEY_CURRENT_USER\Software\{0}\{1}", LabelSetup.CompanyName, LabelSetup.LabelName); }
        }

        private static string LicenceKey
        {
            // The per-user key named after the label without spaces; it holds the Offline value.
            get { return string.Format(@"HKEY_CURRENT_USER\Software\{0}", LabelSetup.LabelNameNoSpace); }
        }
    }
}
