/*
 * Moves the app's old-name traces to the new name by running three steps in a fixed order. The two
 * registry steps catch any exception and log it as a warning instead of throwing. Each step checks
 * that the old item exists before changing anything, so running it again on the next start-up
 * finds nothing left to move.
 */
using System.IO;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Logging;
using Microsoft.Win32;

namespace Lanlevan.Core.Configuration;

/// <summary>
/// Stale pieces left behind by the old Collateral name, put right on start-up.
/// </summary>
public static class LegacyMigration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Run(AppLog log, (string Old, string New, string Description) shortcut)
    {
        MoveRunValue(log);
        MoveShortcut(log, shortcut.Old, shortcut.New, shortcut.Description);
        RenameInstallerEntries(log);
    }

    /// <summary>The value behind the per-user "Start with Windows" toggle.</summary>
    static void MoveRunValue(AppLog log)
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // Returns without changes when the Run key is missing or the old value is absent or
            // not a string.
            if (run?.GetValue("Collateral Hub") is not string command) return;

            // A "Lanlevan Hub" value that already exists is kept. The old value is deleted either
            // way.
            if (run.GetValue("Lanlevan Hub") is null) run.SetValue("Lanlevan Hub", command);
            run.DeleteValue("Collateral Hub", throwOnMissingValue: false);
            log.Info("Moved the start-with-Windows entry over from Collateral.");
        }
        catch (Exception ex) { log.Warn($"Could not move the old start-with-Windows entry: {ex.Message}"); }
    }

    static void MoveShortcut(AppLog log, string old, string now, string description)
    {
        // The new shortcut is added before the old one is removed, and only when the old one
        // points to this app.
        if (!StartMenuShortcut.PointsHere(old)) return;
        StartMenuShortcut.Add(now, description, log);
        StartMenuShortcut.Remove(old, log);
    }

    /// <summary>
    /// The per-user Apps &amp; features entry and the copy of the uninstall
    /// script inside the install folder.
    /// </summary>
    static void RenameInstallerEntries(AppLog log)
    {
        try
        {
            const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Collateral";
            using var key = Registry.CurrentUser.OpenSubKey(uninstall, writable: true);
            if (key is null) return;

            // A DisplayName that is missing or not a string also fails this comparison, so it is
            // set.
            if (!"Lanlevan".Equals(key.GetValue("DisplayName"))) key.SetValue("DisplayName", "Lanlevan");

            string oldShortcut = StartMenuShortcut.PathFor("Collateral");
            string newShortcut = StartMenuShortcut.PathFor("Lanlevan");
            // The move happens only when no new-name shortcut exists yet, so an existing one is
            // never overwritten.
            if (File.Exists(oldShortcut) && !File.Exists(newShortcut)) File.Move(oldShortcut, newShortcut);

            if (key.GetValue("InstallLocation") is string location)
            {
                string script = Path.Combine(location, "uninstall.cmd");
                if (File.Exists(script))
                {
                    string text = File.ReadAllText(script);
                    string renamed = text.Replace("Collateral.lnk", "Lanlevan.lnk", StringComparison.OrdinalIgnoreCase);
                    // The script is rewritten only when the replacement changed its text.
                    if (renamed != text) File.WriteAllText(script, renamed);
                }
            }
        }
        catch (Exception ex) { log.Warn($"Could not rename the old installer entries: {ex.Message}"); }
    }
}
