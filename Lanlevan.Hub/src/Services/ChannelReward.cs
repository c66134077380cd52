/*
 * One channel-points reward on the streamer's Twitch channel as the Hub shows it: Twitch's fields,
 * whether this app may change it, and the widget or effect it belongs to. The JSON names are the
 * ones the widget API documents for rewards.list.
 */
using System.Text.Json.Serialization;

namespace Lanlevan.Hub.Services;

/// <summary>A custom reward on the channel.</summary>
/// <param name="Color">Background colour, #RRGGBB.</param>
/// <param name="PerStream">Limit per stream; 0 when off.</param>
/// <param name="PerPerson">Limit per viewer per stream; 0 when off.</param>
/// <param name="Image">The reward's picture on Twitch, if it has one.</param>
/// <param name="Editable">This app created it, so Twitch lets the app change it.</param>
/// <param name="Widget">The widget that holds it, if one does.</param>
/// <param name="Effect">The name of the effect it fires, if it fires one.</param>
public sealed record ChannelReward(
    string Id,
    string Title,
    int Cost,
    string Prompt,
    string Color,
    bool Enabled,
    bool Paused,
    [property: JsonPropertyName("input")] bool NeedsInput,
    [property: JsonPropertyName("skipQueue")] bool FrontOfQueue,
    [property: JsonPropertyName("cooldown")] int CooldownSeconds,
    [property: JsonPropertyName("maxPerStream")] int PerStream,
    [property: JsonPropertyName("maxPerUser")] int PerPerson,
    string? Image,
    [property: JsonPropertyName("manageable")] bool Editable,
    string? Widget,
    string? Effect);
