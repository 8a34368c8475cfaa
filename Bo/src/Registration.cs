/*
 * Handles the license key against the back-office server and local storage. The key is read from
 * registry value "In" or a fallback file, and its stored hash from "In2" or a fallback file.
 * CreateHash derives bytes from the key and MAC address, and ByteArrToString turns them into the
 * text that gets compared. CheckIfRegistered compares the stored hash with a fresh one, then asks
 * the server and caches the answer, falling back to that cache when the server cannot be reached.
 * EnableKey sends key, hash, MAC, install date and machine id for activation; OnlineCheckKey and
 * ExpirationDate post their own commands.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Helper;
using Microsoft.Win32;
using Setup;

namespace Bo
{
    public class Registration
    {
        public static bool OnlineCheckKey(string key)
        {
            // The format is checked before any network traffic; with retriesCountMax 5 and an
            // inclusive bound, the loop makes up to six attempts and stops at the first "1".
            if (!CheckKeyFormat(key))
                return false;

            const int retriesCountMax = 5;

            for (int cnt = 0; cnt <= retriesCountMax; cnt++)
            {
                bool result = SendRegistration(key);
                if (result)
                    return true;
            }
            return false;
        }

        /// <summary>
        ///     Only checks the format, not that key is valid or exists in Bakcoffice.PreRegistered table
        /// </summary>
        public static bool CheckKeyFormat(string key)
        {
            // A null key throws NullReferenceException here; otherwise the length must be exactly
            // 29 before the dash positions are checked.
            if (key.Length != 29)
                return false;

            if (!IsKeyCorrectFormat(key))
                return false;

            return true;
        }

        /// <summary>
        /// A transport error, an empty body or any trimmed body other than "1" all give false, so
        /// OnlineCheckKey retries a refusal just as it retries a network failure.
        /// </summary>
        static bool SendRegistration(string key)
        {
            WebRequest req = WebRequest.Create(LabelSetup.BackofficeLink);
            byte[] byteArray = Encoding.UTF8.GetBytes(String.Format("cmd=checkKey&data[0]={0}&data[1]={1}", key, LabelSetup.LabelId));
            req.Method = "POST";
            req.Timeout = 10000;
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = byteArray.Length;
            try
            {
                Stream dataStream = req.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                using (WebResponse response = req.GetResponse())
                using (Stream returnStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(returnStream))
                {
                    string readText = reader.ReadToEnd();
                    if (String.IsNullOrEmpty(readText))
                        return false;
                    return readText.Trim() == "1";
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only positions 5, 11 and 17 are checked, and each must be '-'; all other characters
        /// pass, so a 29-character key is accepted as five characters, a dash, five, a dash, five,
        /// a dash and eleven more.
        /// </summary>
        static bool IsKeyCorrectFormat(string key)
        {
            for (int i = 0; i < key.Length; i++)
            {
                if (i == 5 || i == 11 || i == 17)
                {
                    if (key[i] != '-')
                        return false;
                    continue;
                }
            }
            return true;
        }

        public static bool CheckIfRegistered(out string reason)
        {
            // The steps run in order: key, stored hash, local hash match and only then the server;
            // any earlier failure returns false with reason set and sends no request.
            var registeredKey = RegisteredKey;
            if (registeredKey == null)
            {
                reason = "No valid licence key stored in registry or file";
                return false;
            }

            var registeredHash = RegisteredHash;
            if (registeredHash == null)
            {
                reason = "No valid licence hash stored in registry or file";
                return false; // not registered
            }

            string macAddress = Helper.Helper.GetMacAddress();

            string registeredUnHashedString = registeredKey.ToString();
            // The hash is recomputed from the stored key and the current MAC address, so a MAC
            // that differs from the one used at activation produces a different string and the
            // device is refused.
            byte[] newHashByte = CreateHash(registeredUnHashedString, macAddress);
            string readHex = ByteArrToString(newHashByte); //! this is fingerprint

            if (!String.Equals((string)registeredHash, readHex, StringComparison.InvariantCulture))
            {
                reason = String.Format("The licence key cannot be used on this device.");
                return false; // somebody took the code from somewhere else... deny
            }

            // first try online (key must be registered for given hash) --> store offline that was right, buy if user is offline he cannot install to another machine (valid hash)
            //! only if if failed due to internet connection - explicit 0, onlyif explicit 1 is registration succesfull
            bool httpDidntfail;
            // httpDidntfail comes back true only when the server answered exactly "1" or "0".
            bool checkKeyOnline = Registration.CheckKeyOnline(registeredUnHashedString, retryCountMax: 5, retryCount: 0, reason: out reason, httpDidntFail: out httpDidntfail);

            if (httpDidntfail) // httpDidnFail == responnse from webpage
            {
                Helper.Helper.SaveRegistrationOffline(checkKeyOnline); // True / False - something that arrived from that page
                return checkKeyOnline;
            }

            // When the server could not be reached, the last cached answer decides; on success
            // reason is cleared, and on failure it keeps the text set by CheckKeyOnline.
            checkKeyOnline = Helper.Helper.TryReadRegistrationOffline();
            if (!checkKeyOnline) return false;
            reason = String.Empty;
            return true;
        }

        /// <param name="httpDidntFail">
        ///     defines if internet connection didnt failed
        ///     Without this variable, program would install itself forever because, it wasnt possible to connect to database after 5 second try. But then Backoffice would still think it registered.
        /// </param>
        static bool CheckKeyOnline(string key, int retryCountMax, int retryCount, out string reason, out bool httpDidntFail)
        {
            // It is cleared first, so every path that did not read "1" or "0" reports that the
            // server could not be reached.
            httpDidntFail = false;
            WebRequest req = WebRequest.Create(LabelSetup.BackofficeLink);
            byte[] byteArray = Encoding.UTF8.GetBytes(String.Format("cmd=checkPreRegisteredComputer&data[0]={0}&data[1]={1}&data[2]={2}", key, LabelSetup.LabelId, Helper.Helper.ApplicationVersion));
            req.Method = "POST";
            req.Timeout = 10000;
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = byteArray.Length;

            try
            {
                Stream dataStream = req.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                using (WebResponse response = req.GetResponse())
                using (Stream returnStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(returnStream))
                {
                    string readString = reader.ReadToEnd().Trim();

                    // Any other body sets no flag and throws into the catch below, where it counts
                    // as a failed attempt and is retried.
                    if (readString == "1" || readString == "0")
                        httpDidntFail = true;

                    switch (readString)
                    {
                        case "1":
                            reason = String.Empty;
                            return true;
                        case "0":
                            reason = "This computer is not assigned to given license key.";
                            return false;
                        default:
                            throw new Exception(String.Format("Registration check fail caused by some error: {0}", readString));
                    }
                }
            }
            catch (Exception ex)
            {
                // Retries by recursion, and the recursive call overwrites both out parameters.
                // With retryCountMax 5 starting at 0, failures at counts 1 to 4 recurse, so five
                // attempts run in all.
                retryCount++;
                reason = String.Format("Online registration check failed by some reason: {0}.", ex.Message);
                Logger.AppendLine(ex.Message, "CheckKeyOnline");
                if (retryCount < retryCountMax)
                    return CheckKeyOnline(key, retryCountMax, retryCount, out reason, out httpDidntFail);
            }

            // Trace: the fifth failure raises retryCount to 5, no further recursion happens, and
            // true is returned with httpDidntFail false, so CheckIfRegistered ignores this result
            // and reads the offline cache instead.
            if (retryCount == retryCountMax)
                return true; //  pokud se program 5 krat nepripoji k internetu, nastani problem, tomu predejit

            return false;
        }

        /// <summary>
        /// Each byte is appended as a decimal number with no separator or padding, e.g. bytes 1,
        /// 23, 200 give "123200", the same text as 12, 3, 200; null input returns null.
        /// </summary>
        public static string ByteArrToString(byte[] hash)
        {
            if (hash == null)
                return null;

            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash)
            {
                sb.Append(b);
            }
            return sb.ToString();
        }

        public static byte[] CreateHash(string key, string mac)
        {
            // Key and MAC address are encoded as UTF-16, and the MAC bytes serve as the salt for
            // derivation.
            byte[] tmpSource = Encoding.Unicode.GetBytes(key);
            byte[] tmpHash = Encoding.Unicode.GetBytes(mac);
            //Create a new instance of the TripleDESCryptoServiceProvider 
            //class.  This generates a new key and initialization  
            //vector (IV). 
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            try
            {
                PasswordDeriveBytes pdb = new PasswordDeriveBytes(tmpSource, tmpHash);
                // The derived bytes are assigned to tdes.Key and returned; any exception during
                // derivation or assignment yields null, and the provider is cleared on every path.
                tdes.Key = pdb.CryptDeriveKey("RC2", "MD5", 192, tdes.IV);
                return tdes.Key;
            }
            catch
            {
                return null;
            }
            finally
            {
                tdes.Clear();
            }
        }

        /// <summary>
        /// The registry under HKCU\Software\&lt;label name without spaces&gt; is tried first, then
        /// the whole text of AppData file "1"; a read error is logged and null is returned.
        /// </summary>
        public static object RegisteredKey
        {
            get
            {
                object registeredKey = Registry.GetValue(String.Format(@"HKEY_CURRENT_USER\Software\{0}", LabelSetup.LabelNameNoSpace), "In", null);
                if (registeredKey == null) // if not in registry, try to fallback to file
                {
                    if (File.Exists(Path.Combine(Helper.Helper.AppData, "1")))
                    {
                        try
                        {
                            using (StreamReader sr = new StreamReader(Path.Combine(Helper.Helper.AppData, "1")))
                            {
                                registeredKey = sr.ReadToEnd();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.AppendLine(ex.Message, "RegisteredKey");
                        }
                    }
                }
                return registeredKey;
            }
        }

        /// <summary>
        /// Same lookup as RegisteredKey, using registry value "In2" and AppData file "in2".
        /// </summary>
        public static object RegisteredHash
        {
            get
            {
                object registeredHash = Registry.GetValue(String.Format(@"HKEY_CURRENT_USER\Software\{0}", LabelSetup.LabelNameNoSpace), "In2", null);
                if (registeredHash == null) // if not in registry, try to fallback to file
                {
                    if (File.Exists(Path.Combine(Helper.Helper.AppData, "in2")))
                    {
                        try
                        {
                            using (StreamReader sr = new StreamReader(Path.Combine(Helper.Helper.AppData, "in2")))
                            {
                                registeredHash = sr.ReadToEnd();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.AppendLine(ex.Message, "RegisteredHash");
                        }
                    }
                }
                return registeredHash;
            }
        }

        public static bool EnableKey(string key, bool secondTry)
        {
            string macAddress = Helper.Helper.GetMacAddress();
            byte[] newHashByte = CreateHash(key, macAddress);
            // Hash failure throws instead of returning false, so callers must handle the
            // exception.
            if (newHashByte == null)
                throw new Exception("Program is unable to create Hash");

            string readHex = ByteArrToString(newHashByte);

            WebRequest req = WebRequest.Create(LabelSetup.BackofficeLink);
            string hwid = Helper.Helper.MySqlEscape(Helper.FingerPrint.MachineId);
            int? yearStarted = Get_InstallYear();
            int? monthStarted = Get_InstallMonth();
            string postData;
            // The field list depends on which install-date parts are stored: both give eight
            // fields, with year in data[4] and month in data[5]; only one gives seven, with that
            // value in data[4]; neither gives six, so the later fields shift position.
            if (yearStarted.HasValue)
            {
                if (monthStarted.HasValue)
                    postData = String.Format("cmd=enableKey&data[0]={0}&data[1]={1}&data[2]={2}&data[3]={3}&data[4]={4}&data[5]={5}&data[6]={6}&data[7]={7}",
                        macAddress, readHex, key, LabelSetup.LabelId, yearStarted, monthStarted, hwid, Helper.Helper.ApplicationVersion);
                else
                    postData = String.Format("cmd=enableKey&data[0]={0}&data[1]={1}&data[2]={2}&data[3]={3}&data[4]={4}&data[5]={5}&data[6]={6}",
                        macAddress, readHex, key, LabelSetup.LabelId, yearStarted, hwid, Helper.Helper.ApplicationVersion);
            }
            else if (monthStarted.HasValue)
            {
                postData = String.Format("cmd=enableKey&data[0]={0}&data[1]={1}&data[2]={2}&data[3]={3}&data[4]={4}&data[5]={5}&data[6]={6}",
                        macAddress, readHex, key, LabelSetup.LabelId, monthStarted, hwid, Helper.Helper.ApplicationVersion);
            }
            else
            {
                postData = String.Format("cmd=enableKey&data[0]={0}&data[1]={1}&data[2]={2}&data[3]={3}&data[4]={4}&data[5]={5}",
                        macAddress, readHex, key, LabelSetup.LabelId, hwid, Helper.Helper.ApplicationVersion);
            }
            byte[] byteArray = Encoding.UTF8.GetBytes(postData);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = byteArray.Length;

            // No timeout is set on this request, so the WebRequest default applies.
            try
            {
                Stream dataStream = req.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                using (WebResponse response = req.GetResponse())
                {
                    dataStream = response.GetResponseStream();
                    using (StreamReader reader = new StreamReader(dataStream))
                    {
                        string enableResult = reader.ReadToEnd().Trim();
                        dataStream.Close();
                        return enableResult == "1";
                    }
                }
            }
            catch
            {
                // Any exception, including one while reading the reply, retries once with
                // secondTry set, and a second failure returns false; a reply other than "1"
                // returns false with no retry.
                if (!secondTry)
                    return EnableKey(key, true);
                return false;
            }
        }

        /// <summary>
        /// Reads from HKCU\Software\&lt;company&gt;\&lt;label&gt; and returns null when the value
        /// is missing; Convert.ToInt32 throws when the stored value cannot be converted.
        /// </summary>
        private static int? Get_InstallYear()
        {
            object installYear = Registry.GetValue(String.Format(@"HKEY_CURRENT_USER\Software\{0}\{1}", LabelSetup.CompanyName, LabelSetup.LabelName), "InstallYear", null);
            if (installYear == null)
                return null;

            return Convert.ToInt32(installYear);
        }
        private static int? Get_InstallMonth()
        {
            object installMonth = Registry.GetValue(String.Format(@"HKEY_CURRENT_USER\Software\{0}\{1}", LabelSetup.CompanyName, LabelSetup.LabelName), "InstallMonth", null);
            if (installMonth == null)
                return null;

            return Convert.ToInt32(installMonth);
        }
        

        /// <summary>
        /// Returns MinValue without any request when no key is stored; otherwise it posts
        /// checkTrialPeriod and parses the trimmed reply as a date in the current culture.
        /// Unparseable text and request errors also give MinValue, so MinValue means that no date
        /// was obtained.
        /// </summary>
        public static DateTime ExpirationDate()
        {
            object registeredKey = RegisteredKey;
            if (registeredKey == null) {
                return DateTime.MinValue;
            }

            WebRequest req = WebRequest.Create(LabelSetup.BackofficeLink);
            byte[] byteArray = Encoding.UTF8.GetBytes(String.Format("cmd=checkTrialPeriod&data[0]={0}&data[1]={1}", registeredKey, LabelSetup.LabelId));
            req.Method = "POST";
            req.Timeout = 10000;
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = byteArray.Length;
            try
            {
                Stream dataStream = req.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                using (WebResponse response = req.GetResponse())
                using (Stream returnStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(returnStream))
                {
                    string readText = reader.ReadToEnd().Trim();
                    var result = DateTime.MinValue;
                    // TryParse sets result to MinValue when parsing fails, and that value is
                    // returned.
                    DateTime.TryParse(readText, out result);
                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.AppendLine(ex.Message, "CheckKeyOnline");
            }
            return DateTime.MinValue; // mean not registered
        }
    }
}
