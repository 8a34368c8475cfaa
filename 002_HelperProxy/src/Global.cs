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
    }
}
