using System.IO;
using AvSrvEngine.Util;
using Setup;

namespace Core
{
    /// <summary>
    /// The commands the update service leaves for the app in AppData\command.
    /// </summary>
    public static class CommunicationManager
    {
        private static readonly string CommandPath = Path.Combine(Installation.AppData, "command");

        public static void Clear()
        {
            FileOperation.SilentDelete(CommandPath);
        }
    }
}
