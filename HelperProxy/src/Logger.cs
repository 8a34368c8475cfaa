/*
 * Appends lines titled by source to Helper.log in Helper.AppData, through one Log opened when the
 * class is first used.
 */
using System.IO;
using AvSrvEngine.Util;

namespace Helper
{
    public static class Logger
    {
        private static readonly Log Log = new Log(Path.Combine(Helper.AppData, "Helper.log"), true);

        public static void AppendLine(string message, string source)
        {
            Log.Write(source, message);
        }
    }
}
