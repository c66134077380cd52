/*
 * Writes a fixed set of recommended settings into the hub's config, applies the dark palette and
 * turns autostart off right away, then saves once at the end. SetMicrophone keeps the three
 * microphone settings in step and is public so other steps can reuse it.
 */
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub.Setup;

/// <summary>The recommended starting settings the wizard can apply.</summary>
public static class SetupDefaults
{
    /// <summary>
    /// Applies the recommended settings. The result does not depend on the starting state, so applying it again
    /// gives the same result as the first time.
    /// </summary>
    public static void ApplyRecommended(HubService hub)
    {
        var config = hub.Config;
        config.StreamerEffectsEnabled = true;
        config.VoiceCommandsEnabled = true;
        config.Theme = AppTheme.Dark;
        config.ThemeSkin = string.Empty;
        // Applied now so open windows switch at once instead of waiting for the config to be read
        // again.
        Palette.Apply(AppTheme.Dark);
        config.EffectsStartWithApp = false;
        config.RewardMode = RewardAutoMode.AutoManage;
        config.CloseToTray = true;
        config.RunAsAdministrator = false;
        AutoStart.SetEnabled("Lanlevan Hub", false, hub.Log);

        var monitors = MonitorCatalog.All();
        // Primary monitor first, otherwise the first listed; with no monitors the stored index is
        // kept.
        var chosen = monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
        if (chosen is not null) config.PunishmentMonitorIndex = chosen.Index;
        SetMicrophone(hub, string.Empty);

        // One save after every change, including the microphone ones, since SetMicrophone itself
        // saves nothing.
        hub.SaveConfig();
        hub.Log.Info("Setup: recommended settings applied.");
    }

    /// <summary>Sets the same microphone for the main slot, the sound-effect slot and the engine.</summary>
    public static void SetMicrophone(HubService hub, string id)
    {
        hub.Config.MainMicrophoneId = id;
        hub.Config.SoundEffectMicrophone = id;
        hub.Engine.ReplacedMicrophone = id;
    }
}
