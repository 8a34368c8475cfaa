/*
 * Builds a form-encoded stats report and posts it to the label's bug-report address, trying a
 * second time if the first attempt fails. The constructor sets the source label, the registration
 * flag, the reason text and the log id. Send then calls GetStatsMessage, which gathers the stored
 * key and hash, a hash recomputed from the key and MAC address, and machine, culture and version
 * data into one query string. The server's reply is read but never used.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Helper;
using Setup;

namespace Bo
{
    public class AdditionalStats
    {
        /// <summary>
        /// Only BugReport and StartupStats map to a label; any other value makes the constructor
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public enum WhatStats { BugReport = 0, StartupStats = 1, Email = 2 };

        private string _from;
        private string _code;
        private string _logIdentifier;
        private bool _registered;

        /// <summary>
        /// Sending stats to server
        /// </summary>
        /// <param name="whatStats">usually bugreport or startupstats, take a look at enum</param>
        /// <param name="registered">is program registered</param>
        /// <param name="reason">popup or reason for bug</param>
        public AdditionalStats(WhatStats whatStats, bool registered, string reason, string logId)
        {
            _from = Get_WhatStatsString(whatStats);
            _registered = registered;
            _code = reason;
            _logIdentifier = logId;
        }

        private string Get_WhatStatsString(WhatStats whatStats)
        {
            switch (whatStats)
            {
                case WhatStats.BugReport:
                    return "BugReport";
                case WhatStats.StartupStats:
                    return "Startupstats";
                default:
                    throw new ArgumentOutOfRangeException("WhatStats");
            }
        }

        /// <summary>
        /// second marks the retry: the first failure calls Send(true) once, and a failure on that
        /// call is only logged, so at most two requests go out and no exception leaves this method.
        /// </summary>
        public void Send(bool second)
        {
            string msg = GetStatsMessage();

            WebRequest req = WebRequest.Create(LabelSetup.BugReportLink);
            byte[] byteArray = Encoding.UTF8.GetBytes(msg);
            req.Method = "POST";
            req.Timeout = 10000;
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
                {
                    // The body is read to the end so the exchange completes; its content is
                    // discarded.
                    reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                if (!second) Send(true);
                Logger.AppendLine(ex.Message, "BugReport.cs");
            }
        }

        private string GetStatsMessage()
        {
            // When nothing is stored, the placeholder text is sent, and the key placeholder is
            // also what gets hashed with the MAC address below.
            object registeredKey = Registration.RegisteredKey ?? "<not registered>";
            object registeredHash = Registration.RegisteredHash ?? "<not registered>";
            string macAddress = Helper.Helper.GetMacAddress();
            // CreateHash returns null when derivation fails, ByteArrToString passes null through,
            // and compInfo is then sent empty beside the stored hash in the hash field.
            byte[] newHash = Registration.CreateHash(registeredKey.ToString(), macAddress);
            string newHashStr = Registration.ByteArrToString(newHash);


            // Placeholders are numbered by argument position, not by their order in the string;
            // for example {10}{13} writes the application version immediately followed by the
            // registered flag "1" or "0" into buildVersion, and timestamp is sent with no value.
            return String.Format("label={0}&buildVersion={10}{13}&v={1}&code={11}&mac={4}&compInfo={3}&culture={5}&encoding={6}&srvVer={7}&os={8}&os64={9}&hwid={12}&hash={2}&logId={14}&timestamp=", _from, registeredKey, Helper.Helper.MySqlEscape((string)registeredHash), (String.IsNullOrEmpty(newHashStr) ? String.Empty : newHashStr), macAddress, Helper.Helper.MyCultureInfo(), Helper.Helper.MySqlEscape(Encoding.Default.EncodingName), LabelSetup.LabelId, Environment.OSVersion.Version, ToFlag(Helper.Helper.Is64BitOS), Helper.Helper.ApplicationVersionStr, Helper.Helper.MySqlEscape(_code), Helper.Helper.MySqlEscape(FingerPrint.MachineId), ToFlag(_registered), _logIdentifier);
        }

        private static string ToFlag(bool value)
        {
            return value ? "1" : "0";
        }
    }
}
