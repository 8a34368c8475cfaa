/*
 * Drives one AvServiceProxy through its client calls. It connects, reads the files that Connect
 * and the proxy write, and forces engine states through the state file to show how IsValidForScan
 * reacts. It then hands file lists to the engine and raises a state change by hand. The proxy is
 * published in Global.Proxy before any call, and the licence flags in Global are set before each
 * IsValidForScan read, because that property reads them.
 */
using System;
using System.IO;
using AvSrvEngine;
using Helper;
using Helper.Proxy;

// The app's part of the engine client: connect, read the engine's state, decide whether a scan
// may start, hand lists to the engine and receive its callbacks.
class Program
{
    static void Main()
    {
        Global.Proxy = new AvServiceProxy();
        // OnAvStateChanged at the end raises this handler, because the tests show an event only
        // when the state differs from the last one.
        Global.Proxy.SavapiChangedState += state => Console.WriteLine("Event SavapiChangedState: " + state);

        // The tests show that Connect writes the download folder list and the log even when it
        // returns false.
        Console.WriteLine("Connect: " + Global.Proxy.Connect());
        Console.WriteLine("Download folders (" + AvServiceEng.DownloadFolderListPath + "):");
        Console.WriteLine("  " + string.Join(Environment.NewLine + "  ", File.ReadAllLines(AvServiceEng.DownloadFolderListPath)));
        Console.WriteLine("Last line of " + AvServiceProxy.LogPath + ":");
        string[] log = File.ReadAllLines(AvServiceProxy.LogPath);
        Console.WriteLine("  " + log[log.Length - 1]);

        // GetState reads this file, so each state written here is what the next GetState and
        // IsValidForScan see.
        WriteState(AvState.Updating);
        Global.IsRegistered = true;
        Console.WriteLine("GetState: {0}, IsValidForScan: {1}", Global.Proxy.GetState(), Global.Proxy.IsValidForScan);
        WriteState(AvState.Ready);
        Console.WriteLine("GetState: {0}, IsValidForScan: {1}", Global.Proxy.GetState(), Global.Proxy.IsValidForScan);
        Global.IsRegistered = false;
        Global.TrialExpired = true;
        // Neither a licence nor an unexpired trial is in place, so this prints false even though
        // the state is Ready.
        Console.WriteLine("Unregistered, trial expired: IsValidForScan: {0}", Global.Proxy.IsValidForScan);

        // These calls write their paths to the list files that are read back just below.
        Global.Proxy.RestoreFromQuarantine(new[] { @"C:\Users\me\eicar.com", @"C:\Users\me\dropper.exe" });
        Global.Proxy.DeleteFromHistory(new[] { @"C:\Users\me\old.exe" });
        Console.WriteLine("Quarantine list: " + string.Join(", ", File.ReadAllLines(AvServiceProxy.QuarantineList)));
        Console.WriteLine("History list: " + string.Join(", ", File.ReadAllLines(AvServiceProxy.HistoryList)));

        Global.Proxy.OnAvStateChanged(AvState.Scanning);
    }

    /// <summary>
    /// Writes the state as the four bytes of its int value. This is the layout GetState reads back.
    /// </summary>
    static void WriteState(AvState state)
    {
        File.WriteAllBytes(AvServiceEng.CurrentStateFilePath, BitConverter.GetBytes((int)state));
    }
}
