/*
 * The Companion's own settings, kept as Companion.json in the shared data folder beside the Hub's
 * Hub.json. SplashService loads them once at start and writes them back on Save.
 */
using System.IO;
using Lanlevan.Core.Configuration;

namespace Lanlevan.Splash.Services;

/// <summary>What the Companion remembers between starts.</summary>
public sealed class SplashConfig
{
    public static string FilePath => Path.Combine(LanlevanPaths.DataDirectory, "Companion.json");

    /// <summary>Set once the first-run wizard has been closed or finished.</summary>
    public bool SetupCompleted { get; set; }

    /// <summary>The code last used to pair with the streamer's Hub; empty before the first pairing.</summary>
    public string PairingCode { get; set; } = "";

    /// <summary>Loudness of every effect's sound in whole percent, 0..200.</summary>
    public int MasterVolume { get; set; } = 100;

    /// <summary>Closing the window hides it to the tray instead of quitting.</summary>
    public bool CloseToTray { get; set; } = true;

    /// <summary>The monitor screen effects cover, as <c>MonitorInfo.Index</c>.</summary>
    public int MonitorIndex { get; set; }
}
