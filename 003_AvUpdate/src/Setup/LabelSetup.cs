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

        public static readonly string DatebaseUpdateCheck = Server + "dbvercheck/check_f1.php";
    }
}
