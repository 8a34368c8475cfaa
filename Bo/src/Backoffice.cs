/*
 * Fetches the label's configuration from the back-office server, keeps an encrypted local copy and
 * copies its values into Global. The constructor builds a command from the install mark or label
 * id, the language and the key, and posts it through GetDataFromLink and GetBackofficeConfig. When
 * assignGlobal is set, a fresh result is saved; otherwise the cached file is used. If neither
 * source gives a configuration, Global gets fixed defaults; otherwise several link fields get the
 * label variables from file appended. OnlineConfiguration is the JSON shape shared by the server
 * reply and the local file.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Helper;
using Newtonsoft.Json;
using Setup;

namespace Bo
{
    public class Backoffice
    {
         /// <summary>
         /// One fixed path under AppData, so every successful fetch overwrites the previous copy.
         /// </summary>
         private readonly static string ConfigLocalFilepath = Path.Combine(Helper.Helper.AppData, "UpdaterBackoffice.json");
        /// <summary>
        /// Command is built up by appends in the constructor and must be complete before
        /// GetDataFromLink, which posts it unchanged as the request body.
        /// </summary>
        private string _command; private string Command { get { return _command; } }
        private OnlineConfiguration _onlineConfig; public OnlineConfiguration OnlineConfig { get { return _onlineConfig; } private set { _onlineConfig = value; } }


        public Backoffice(string key, bool assignGlobal)
        {
            string lang = Helper.Helper.MyCultureInfo();
            SetCommand(GetBackofficeMainCommandByLabel());
            // Filters use the "+cmp:field:eq:value" form; the language filter is skipped when the
            // culture lookup returns null, but the key filter is always added, with an empty value
            // if key is null.
            if (lang != null)
                SetCommand(Command + String.Format("+cmp:lang:eq:{0}", lang));

            SetCommand(Command + String.Format("+cmp:key:eq:{0}", key));

            // The network fetch runs even when assignGlobal is false; in that case OnlineConfig,
            // InstallLink and UninstallLink reflect only the server answer, never the cached file.
            OnlineConfig = GetDataFromLink();
            string varsFromFile = Helper.Helper.ReadVarsFromFile();

            if (assignGlobal)
            {
                // Only a successful server answer is written to the cache, so a failed fetch never
                // replaces the last good copy.
                if (OnlineConfig != null)
                    FlushConfigToFile();
                else
                    OnlineConfig = ReadConfigFile();

                // Defaults: trial enabled for 30 days, popup delayed by 7 days, all links and
                // texts empty, no splash time, and no forced or pushed update.
                if (OnlineConfig == null)
                {
                    Global.AboutUs = string.Empty;
                    Global.DelayTrialPopup = true;
                    Global.DelayTrialPopupByDays = 7;

                    Global.TrialWillLastDays = 30;
                    Global.Trialenabled = true;

                    Global.BuyLink = string.Empty;
                    Global.Support = string.Empty;
                    Global.MainProductPage = string.Empty;
                    Global.MainProductPageText = string.Empty;
                    Global.Linkafterinstall = string.Empty;
                    Global.Linkafteruninstall = string.Empty;
                    Global.RenewLink = string.Empty;

                    Global.SplashPopupTime = DateTime.MinValue;
                    Global.ForceUpdate = false;
                    Global.PushUpdate = false;

                    Global.PhoneNum = string.Empty;
                    Global.WillExpireDays = string.Empty;
                }
                else
                {
                    // AboutUs, BuyLink, Support, MainProductPage and RenewLink get the label
                    // variables appended; the product page text, install and uninstall links,
                    // phone and expiry text are copied unchanged.
                    Global.AboutUs = ReplaceWithLabelStrFromFile(OnlineConfig.AboutUs, varsFromFile);

                    Global.DelayTrialPopup = OnlineConfig.DelayTrialPopup;
                    Global.DelayTrialPopupByDays = OnlineConfig.DelayTrialPopupByDays;
                    Global.TrialWillLastDays = OnlineConfig.TrialWillLastDays;
                    Global.Trialenabled = OnlineConfig.Trialenabled;
                    Global.BuyLink = ReplaceWithLabelStrFromFile(OnlineConfig.BuyLink, varsFromFile);
                    Global.Support = ReplaceWithLabelStrFromFile(OnlineConfig.Support, varsFromFile);
                    Global.MainProductPage = ReplaceWithLabelStrFromFile(OnlineConfig.MainProductPage, varsFromFile);
                    Global.MainProductPageText = OnlineConfig.MainProductPageText;
                    Global.Linkafterinstall = OnlineConfig.Linkafterinstall;
                    Global.Linkafteruninstall = OnlineConfig.Linkafteruninstall;
                    Global.RenewLink = ReplaceWithLabelStrFromFile(OnlineConfig.RenewLink, varsFromFile);
                    // A missing splash time becomes DateTime.MinValue, the same value the default
                    // branch uses.
                    Global.SplashPopupTime = OnlineConfig.SplashPopupTime ?? DateTime.MinValue;
                    Global.ForceUpdate = OnlineConfig.ForceUpdate;
                    Global.PushUpdate = OnlineConfig.PushUpdate;
                    Global.PhoneNum = OnlineConfig.PhoneNum;
                    Global.WillExpireDays = OnlineConfig.WillExpireDays;

                    //! force popup, popup message
                    if (!Helper.Helper.IsAdmin && OnlineConfig.ForcePopupGuid != null && OnlineConfig.ForcePopupImage  != null && OnlineConfig.ForcePopupTime.HasValue)
                        ScheduledTasks.CreatePushPopupTask(OnlineConfig.ForcePopupTime.Value, OnlineConfig.ForcePopupGuid, OnlineConfig.ForcePopupImage, OnlineConfig.ForcePopupLink);
                }
            }
        }

        private void SetCommand(string command)
        {
            _command = command;
        }

        /// <summary>
        /// With a mark, it is appended as data[0] to the main command, e.g. mark 12 adds
        /// "&amp;data[0]=12"; without one, the no-mark template receives the label id as its {0}.
        /// </summary>
        private static string GetBackofficeMainCommandByLabel()
        {
            int? mark = Helper.Helper.GetMark();
            return mark.HasValue ? String.Format(LabelSetup.BackofficeMainCommand + "&data[0]={0}", mark) : String.Format(LabelSetup.BackofficeNoMarkMainCommand, LabelSetup.LabelId);
        }

        /// <summary>
        /// For base URL U and value "abc" the result is U followed by "/?var=abc"; a null value
        /// leaves U unchanged, and a null U yields a string starting with "/?var=".
        /// </summary>
        private string ReplaceWithLabelStrFromFile(string baseUrl, string strFromFile)
        {
            if (strFromFile == null) return baseUrl;
            return String.Format("{0}/?var={1}", baseUrl, strFromFile);
        }

        /// <summary>
        /// Returns null both when no configuration was obtained and when the configuration holds no
        /// uninstall link.
        /// </summary>
        public string UninstallLink
        {
            get
            {
                if (OnlineConfig != null)
                    return OnlineConfig.Linkafteruninstall;

                return null;
            }
        }

        public string InstallLink
        {
            get
            {
                if (OnlineConfig != null)
                    return OnlineConfig.Linkafterinstall;

                return null;
            }
        }

        /// <summary>
        /// Returns null when the file is absent or when reading, decryption or deserialization
        /// throws, with the error logged. Being static, it reads the cache without the network
        /// request the constructor makes.
        /// </summary>
        public static OnlineConfiguration ReadConfigFile()
        {
            if (!File.Exists(ConfigLocalFilepath))
                return null;

            try
            {
                using (StreamReader sr = new StreamReader(ConfigLocalFilepath))
                {
                    Crypto crypto = new Crypto();
                    var decrypted = crypto.DecryptStringAes(sr.ReadToEnd());
                    return JsonConvert.DeserializeObject<OnlineConfiguration>(decrypted);
                }
            }
            catch (Exception ex)
            {
                Logger.AppendLine(ex.Message, "ReadFile");
                return null;
            }
        }

        /// <summary>
        /// Serializes the current OnlineConfig, encrypts it with the same Crypto type that
        /// ReadConfigFile decrypts with, and overwrites the file; errors are logged and swallowed,
        /// so the constructor carries on with the in-memory value.
        /// </summary>
        private void FlushConfigToFile()
        {
            try
            {
                string serialized = JsonConvert.SerializeObject(OnlineConfig);
                Crypto crypto = new Crypto();
                using (StreamWriter sw = new StreamWriter(ConfigLocalFilepath, false))
                {
                    sw.Write(crypto.EncryptStringAes(serialized));
                }
            }
            catch (Exception ex)
            {
                Logger.AppendLine(ex.Message, "FlushFile");
            }
        }

        /// <summary>
        /// GetBackofficeConfig already retries once internally, so the two calls here allow up to
        /// four POSTs before returning null.
        /// </summary>
        private OnlineConfiguration GetDataFromLink()
        {
            string readString = String.Empty;
            try
            {
                readString = GetBackofficeConfig();
                if (readString == null)
                    readString = GetBackofficeConfig();

                if (readString == null)
                    return null;

                // A reply whose JsonSuccess is false is treated like no reply, so the constructor
                // falls back to the cache; JSON that deserializes to null is also returned as
                // null.
                OnlineConfiguration deserialized = JsonConvert.DeserializeObject<OnlineConfiguration>(readString);
                if (deserialized != null)
                {
                    if (!deserialized.JsonSuccess)
                        return null;
                }
                return deserialized;
            }
            catch (Exception ex)
            {
                Logger.AppendLine(ex.Message, "Backoffice.cs");
                return null;
            }
        }

        /// <summary>
        /// Posts Command with a 5-second timeout; the first failure retries once with second set,
        /// and the second failure is logged and returns null.
        /// </summary>
        private string GetBackofficeConfig(bool second = false)
        {
            WebRequest req = WebRequest.Create(LabelSetup.BackofficeLink);
            byte[] byteArray = Encoding.UTF8.GetBytes(Command);
            req.Method = "POST";
            req.Timeout = 5000;
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = byteArray.Length;
            try
            {
                using (Stream dataStream = req.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                }
                using (WebResponse response = req.GetResponse())
                using (Stream returnStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(returnStream))
                    return reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                if (!second)
                    return GetBackofficeConfig(true);
                Logger.AppendLine(ex.Message, "BugReport.cs");
                return null;
            }
        }
    }

    /// <summary>
    /// Public fields map by name to the JSON of both the server reply and the encrypted cache file.
    /// </summary>
    public class OnlineConfiguration
    {
        public bool DelayTrialPopup;
        public int DelayTrialPopupByDays;
        public int TrialWillLastDays;
        public bool Trialenabled;
        public string BuyLink;
        public string AboutUs;
        public string Support;
        public string MainProductPage;
        public string Linkafterinstall;
        public string Linkafteruninstall;
        public string RenewLink;
        public DateTime? SplashPopupTime; private bool _showSplash = true;
        /// <summary>
        /// ShowSplash reports the stored flag only when a splash time with a year after 1900 is
        /// set, and false otherwise, so the DateTime.MinValue default never shows a splash; the
        /// setter stores the flag whatever the time is.
        /// </summary>
        public bool ShowSplash { get { return (SplashPopupTime.HasValue && SplashPopupTime.Value.Year > 1900) ? _showSplash : false; } set { _showSplash = value; } }
        public bool ForceUpdate;
        public bool PushUpdate;
        public string PhoneNum;
        public string WillExpireDays;
        public bool JsonSuccess;
        public string MainProductPageText;
        public string ForcePopupImage;
        public string ForcePopupLink;
        public string ForcePopupGuid;
        public DateTime? ForcePopupTime;
    }
}
