/*
 * Keeps the engine's options in a small key/value text file under Installation.AppData. The
 * constructor sets the interval default and then loads. Each writable setter reloads the file,
 * changes one field and rewrites all five keys. DefinitionsUpdateInterval and DatabaseVersion
 * change only through Load. Numbers and dates use the invariant culture, and dates are written in
 * round-trip format.
 */
using System;
using System.Globalization;
using System.IO;
using Setup;

namespace AvSrvEngine
{
    /// <summary>
    /// The options in AvSvc.settings, one "Name=value" a line; a value that is set is written into
    /// the file as it is then, so what another writer put there since stays.
    /// A missing file gives the defaults; a value that can't be read throws.
    /// </summary>
    public class AvOptions : IAvOptions
    {
        /// <summary>
        /// The path is static, so every instance reads and writes the same file.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Installation.AppData, "AvSvc.settings");

        private DateTime _updateDate = DateTime.MinValue;
        private UpdateResult _lastUpdateResult = UpdateResult.NothingToUpdate;
        private bool _apEnabled = true;

        public AvOptions()
        {
            // The default of 360 is set before Load, so a value in the file overrides it.
            DefinitionsUpdateInterval = 360;
            Load();
        }

        public int DefinitionsUpdateInterval { get; private set; }

        public DateTime UpdateDate
        {
            get { return _updateDate; }
            set
            {
                // Reloading first matters: without it, Save would write this instance's older
                // copies of the other keys over newer ones.
                Load();
                _updateDate = value;
                Save();
            }
        }

        public UpdateResult LastUpdateResult
        {
            get { return _lastUpdateResult; }
            set
            {
                Load();
                _lastUpdateResult = value;
                Save();
            }
        }

        /// <summary>
        /// The version of the definitions the engine has loaded; 0 when it isn't known.
        /// </summary>
        public int DatabaseVersion { get; private set; }

        /// <summary>
        /// Whether anti-phishing is on.
        /// </summary>
        public bool ApEnabled
        {
            get { return _apEnabled; }
            set
            {
                Load();
                _apEnabled = value;
                Save();
            }
        }

        public void Load()
        {
            // With no file the current values stay, and the first setter call creates the file.
            if (!File.Exists(FilePath))
            {
                return;
            }

            foreach (string line in File.ReadAllLines(FilePath))
            {
                // Only the first '=' splits the line. Lines without '=' are skipped, and unknown
                // keys fall through the switch. For "ApEnabled = False" the split is at index 10,
                // and the trimmed key "ApEnabled" and value "False" set _apEnabled to false.
                int separator = line.IndexOf('=');
                if (separator < 0)
                {
                    continue;
                }

                string value = line.Substring(separator + 1).Trim();
                switch (line.Substring(0, separator).Trim())
                {
                    case "DefinitionsUpdateInterval":
                        // A bad number throws here, and keys read earlier in the file stay
                        // applied.
                        DefinitionsUpdateInterval = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "UpdateDate":
                        // RoundtripKind reads back the "o" text that Save writes, keeping its
                        // DateTimeKind.
                        _updateDate = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        break;
                    case "LastUpdateResult":
                        // Expects the enum name that Save writes. Enum.Parse as called here is
                        // case-sensitive.
                        _lastUpdateResult = (UpdateResult)Enum.Parse(typeof(UpdateResult), value);
                        break;
                    case "DatabaseVersion":
                        DatabaseVersion = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "ApEnabled":
                        _apEnabled = bool.Parse(value);
                        break;
                }
            }
        }

        private void Save()
        {
            // Writes every key in the formats that Load parses. The enum and bool values go out
            // through their ToString names.
            File.WriteAllLines(FilePath, new[]
            {
                "DefinitionsUpdateInterval=" + DefinitionsUpdateInterval.ToString(CultureInfo.InvariantCulture),
                "UpdateDate=" + _updateDate.ToString("o", CultureInfo.InvariantCulture),
                "LastUpdateResult=" + _lastUpdateResult,
                "DatabaseVersion=" + DatabaseVersion.ToString(CultureInfo.InvariantCulture),
                "ApEnabled=" + _apEnabled
            });
        }
    }
}
