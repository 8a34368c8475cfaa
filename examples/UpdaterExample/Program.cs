/*
 * Creates an Updater for a definitions folder and reports per-file progress through its
 * UpdateProgress event. It checks for an update, runs it, and then prints the local and online
 * definition versions. The version properties are read last, after both calls.
 */
using System;
using System.IO;
using AvUpdate;
using Setup;

// Updates a definitions folder (the argument, or a temporary one) from the definitions server.
class Program
{
    static void Main(string[] args)
    {
        // Without an argument, a "definitions" folder under the temp path is used.
        string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "definitions");
        var updater = new Updater(folder, LabelSetup.DatebaseUpdateCheck);
        updater.UpdateProgress += (sender, e) => Console.WriteLine("  {0}: {1}%", e.FileName, e.PercentDone);

        Console.WriteLine("Folder: " + folder);
        Console.WriteLine("IsUpdateAvailable: " + updater.IsUpdateAvailable());
        Console.WriteLine("UpdateDatabase: " + updater.UpdateDatabase(false));
        Console.WriteLine("Local versions:  " + updater.LocalDefinitionVersion);
        Console.WriteLine("Online versions: " + updater.OnlineDefinitionVersion);
    }
}
