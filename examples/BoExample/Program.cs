/*
 * Runs the licence checks on one key, then builds a Backoffice so that its settings land in Global
 * and on the instance, and finally sends one startup stats record. Each result is printed as soon
 * as it is obtained, so the checks run before any settings exist.
 */
using System;
using Bo;
using Helper;

// A caller's part of the back office: a licence key checked, the label's settings fetched and the
// startup stats sent.
class Program
{
    static void Main(string[] args)
    {
        // Without an argument, a sample key of five dash-separated groups of five characters is
        // used. The tests accept this format.
        string key = args.Length > 0 ? args[0] : "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";
        Console.WriteLine("Key: " + key);
        Console.WriteLine("CheckKeyFormat: " + Registration.CheckKeyFormat(key));
        Console.WriteLine("OnlineCheckKey: " + Registration.OnlineCheckKey(key));
        string reason;
        Console.WriteLine("CheckIfRegistered: {0} ({1})", Registration.CheckIfRegistered(out reason), reason);
        Console.WriteLine("ExpirationDate: " + Registration.ExpirationDate());

        // The Global trial and link values printed below are read only after this constructor. The
        // tests show it filling them from the server's answer or from its cache.
        var backoffice = new Backoffice(key, true);
        Console.WriteLine("Trial: enabled {0}, {1} days, popup delayed {2} by {3} days", Global.Trialenabled, Global.TrialWillLastDays, Global.DelayTrialPopup, Global.DelayTrialPopupByDays);
        Console.WriteLine("BuyLink: " + Global.BuyLink);
        Console.WriteLine("Support: " + Global.Support);
        Console.WriteLine("MainProductPage: " + Global.MainProductPage);
        Console.WriteLine("RenewLink: " + Global.RenewLink);
        Console.WriteLine("InstallLink: " + backoffice.InstallLink);
        Console.WriteLine("UninstallLink: " + backoffice.UninstallLink);

        // The Send argument is passed as false, the same value the tests use.
        new AdditionalStats(AdditionalStats.WhatStats.StartupStats, false, "startup", "example").Send(false);
        Console.WriteLine("Startup stats sent.");
    }
}
