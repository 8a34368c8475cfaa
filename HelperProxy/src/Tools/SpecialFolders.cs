/*
 * Builds a folder path by joining the user profile folder and the enum value's name, so Downloads
 * becomes the profile's Downloads subfolder.
 */
using System;
using System.IO;

namespace Tools
{
    public enum SpecialFolder
    {
        Downloads
    }

    public static class SpecialFolders
    {
        public static string GetPath(SpecialFolder folder)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder.ToString());
        }
    }
}
