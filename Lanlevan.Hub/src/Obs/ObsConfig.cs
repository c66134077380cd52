/*
 * OBS's own WebSocket server settings, read from the file obs-websocket keeps them in
 * (%APPDATA%\obs-studio\plugin_config\obs-websocket\config.json), so the Hub connects with the port
 * and password the streamer already has and never asks for them. Enable turns the server on in that
 * file; OBS reads it at start, so a running OBS takes it after a restart. IsObsRunning looks for
 * OBS's process.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace Lanlevan.Hub.Obs;

/// <summary>Where OBS's WebSocket server listens and with which password, as OBS itself stores it.</summary>
public static class ObsConfig
{
    /// <summary>The port obs-websocket uses when its file names none.</summary>
    private const int DefaultPort = 4455;

    /// <summary>The server's settings: on or off, the port, and the password when one is required.</summary>
    public sealed record Settings(bool Enabled, int Port, string? Password);

    /// <summary>obs-websocket's settings file.</summary>
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "obs-studio", "plugin_config", "obs-websocket", "config.json");

    /// <summary>The stored settings, or null when the file is not there (OBS not installed, or never started).</summary>
    public static Settings? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var json = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
            if (json is null) return null;
            var auth = json["auth_required"]?.GetValue<bool>() ?? false;
            var password = json["server_password"]?.GetValue<string>();
            return new Settings(
                json["server_enabled"]?.GetValue<bool>() ?? false,
                json["server_port"]?.GetValue<int>() ?? DefaultPort,
                auth && !string.IsNullOrEmpty(password) ? password : null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            // A file being written by OBS at this moment, or one that is not what we expect.
            return null;
        }
    }

    /// <summary>
    /// Turns the server on in the settings file, leaving the port and password as they are.
    /// Throws <see cref="IOException"/>, <see cref="UnauthorizedAccessException"/> or a JSON error.
    /// </summary>
    public static void Enable()
    {
        var json = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject();
        json["server_enabled"] = true;
        File.WriteAllText(FilePath, json.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Whether OBS is running on this machine.</summary>
    public static bool IsObsRunning()
    {
        foreach (var name in new[] { "obs64", "obs32", "obs" })
        {
            var found = Process.GetProcessesByName(name);
            foreach (var p in found) p.Dispose();
            if (found.Length > 0) return true;
        }
        return false;
    }
}
