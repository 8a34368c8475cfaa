using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Setup;

namespace Helper
{
    public static class ScheduledTasks
    {
        /// <summary>
        /// A one-time task of the Windows Task Scheduler, made through schtasks, that starts this
        /// program at the given time with the popup's values.
        /// </summary>
        public static void CreatePushPopupTask(DateTime time, string guid, string image, string link)
        {
            string program = (Assembly.GetEntryAssembly() ?? typeof(ScheduledTasks).Assembly).Location;
            string action = string.Format("\\\"{0}\\\" /popup {1} \\\"{2}\\\" \\\"{3}\\\"", program, guid, image, link);
            string arguments = string.Format(CultureInfo.InvariantCulture, "/Create /F /SC ONCE /TN \"{0} popup {1}\" /TR \"{2}\" /SD {3:MM/dd/yyyy} /ST {3:HH:mm}",
                LabelSetup.LabelNameNoSpace, guid, action, time);
            try
            {
                using (Process schtasks = Process.Start(new ProcessStartInfo("schtasks", arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    schtasks.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Logger.AppendLine(ex.Message, "ScheduledTasks");
            }
        }
    }
}
