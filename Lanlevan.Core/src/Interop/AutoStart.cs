/*
 * Starting with Windows: a value under the user's Run key, named for the app, holding the quoted
 * program path and the argument to start with.
 */
using Lanlevan.Core.Logging;
using Microsoft.Win32;

namespace Lanlevan.Core.Interop;

public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Whether Windows starts the app named <paramref name="name"/> at sign-in.</summary>
    public static bool IsEnabled(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(name) is string { Length: > 0 };
    }

    /// <summary>Turns the start at sign-in on (this program with <paramref name="argument"/>) or off.</summary>
    public static void SetEnabled(string name, bool on, AppLog log, string argument = "")
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
                key.SetValue(name, $"\"{Environment.ProcessPath}\"" + (argument.Length > 0 ? " " + argument : ""));
            else if (key.GetValue(name) is not null)
                key.DeleteValue(name, false);
            else
                return;
            log.Info(on ? $"{name} now starts with Windows." : $"{name} no longer starts with Windows.");
        }
        catch (Exception e)
        {
            log.Warn($"Could not change whether {name} starts with Windows: {e.Message}");
        }
    }
}
