using System;
using AvSrvEngine;
using Helper.Proxy;

namespace Helper
{
    /// <summary>
    /// The app's shared state.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// The app's view of the options it shares with the update service (AvSvc.settings).
        /// </summary>
        public static AvOptions Settings = new AvOptions();

        public static AvServiceProxy Proxy;

        /// <summary>
        /// Set by the app from its licence check.
        /// </summary>
        public static bool IsRegistered;

        /// <summary>
        /// Set by the app from its licence check; until then the trial counts as expired.
        /// </summary>
        public static bool TrialExpired = true;

        // The label's online settings, assigned by the back office (Bo.Backoffice).
        public static string AboutUs;
        public static bool DelayTrialPopup;
        public static int DelayTrialPopupByDays;
        public static int TrialWillLastDays;
        public static bool Trialenabled;
        public static string BuyLink;
        public static string Support;
        public static string MainProductPage;
        public static string MainProductPageText;
        public static string Linkafterinstall;
        public static string Linkafteruninstall;
        public static string RenewLink;
        public static DateTime SplashPopupTime;
        public static bool ForceUpdate;
        public static bool PushUpdate;
        public static string PhoneNum;
        public static string WillExpireDays;
    }
}
