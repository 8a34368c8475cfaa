namespace Setup
{
    /// <summary>
    /// The label's settings. The links point at the stand-in server (stubs/StandInServer) on this machine.
    /// </summary>
    public static class LabelSetup
    {
        private const string Server = "http://localhost:8741/";

        public static readonly string LabelId = "1";
        public static readonly string LabelName = "Security AV";
        public static readonly string LabelNameNoSpace = "SecurityAV";
        public static readonly string CompanyName = "Security";

        public static readonly string BackofficeLink = Server + "backoffice/api.php";
        public static readonly string BugReportLink = Server + "stats/report.php";

        /// <summary>
        /// The back-office command for the label's settings; the installer's mark follows as "&amp;data[0]=mark".
        /// </summary>
        public static readonly string BackofficeMainCommand = "cmd=getConfiguration";

        /// <summary>
        /// The same command without a mark: {0} is LabelId.
        /// </summary>
        public static readonly string BackofficeNoMarkMainCommand = "cmd=getLabelConfiguration&data[0]={0}";

        public static readonly string DatebaseUpdateCheck = Server + "dbvercheck/check_f1.php";
    }
}
