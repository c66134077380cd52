/*
 * A channel-points reward being made or changed: the fields a person or a widget can set, checked
 * against Twitch's rules by Problem and turned into the body of Twitch's create/update request by
 * Body. Of starts from a reward on the channel, From lays a widget's or a pack's JSON over a start,
 * and Blank is where a new reward starts.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lanlevan.Hub.Services;

/// <summary>The settable fields of a custom reward. Cooldown and the two limits are off at 0.</summary>
public sealed record RewardDraft(
    string Title,
    int Cost,
    string Prompt,
    string Color,
    bool Input,
    bool SkipQueue,
    int Cooldown,
    int MaxPerStream,
    int MaxPerUser,
    bool Enabled)
{
    /// <summary>Twitch's longest title and description, dearest cost and longest cooldown (7 days).</summary>
    private const int MaxTitle = 45, MaxPrompt = 200, MaxCost = 1_000_000_000, MaxCooldown = 604_800;

    private static readonly Regex HexColour = new("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);

    /// <summary>A new reward: untitled, 100 points, Twitch's purple, on, no limits.</summary>
    public static RewardDraft Blank { get; } = new("", 100, "", "#9147FF", false, false, 0, 0, 0, true);

    /// <summary>The draft a reward on the channel is now.</summary>
    public static RewardDraft Of(ChannelReward reward) => new(reward.Title, reward.Cost, reward.Prompt, reward.Color,
        reward.NeedsInput, reward.FrontOfQueue, reward.CooldownSeconds, reward.PerStream, reward.PerPerson, reward.Enabled);

    /// <summary>
    /// <paramref name="start"/> with every field <paramref name="args"/> names laid over it
    /// (title, cost, prompt, color, input, skipQueue, cooldown, maxPerStream, maxPerUser, enabled);
    /// a field of the wrong kind is left as it was.
    /// </summary>
    public static RewardDraft From(JsonElement args, RewardDraft start)
    {
        if (args.ValueKind != JsonValueKind.Object) return start;
        string Text(string name, string now) =>
            args.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : now;
        int Number(string name, int now) =>
            args.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                ? (int)Math.Clamp(Math.Round(v.GetDouble()), int.MinValue, int.MaxValue) : now;
        bool Flag(string name, bool now) =>
            args.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean() : now;

        return new RewardDraft(
            Text("title", start.Title).Trim(),
            Number("cost", start.Cost),
            Text("prompt", start.Prompt),
            Text("color", start.Color),
            Flag("input", start.Input),
            Flag("skipQueue", start.SkipQueue),
            Number("cooldown", start.Cooldown),
            Number("maxPerStream", start.MaxPerStream),
            Number("maxPerUser", start.MaxPerUser),
            Flag("enabled", start.Enabled));
    }

    /// <summary>The string key of what Twitch would refuse, or null when the draft can be saved.</summary>
    public string? Problem()
    {
        if (string.IsNullOrWhiteSpace(Title) || Title.Length > MaxTitle) return "reward.err.title";
        if (Cost < 1 || Cost > MaxCost) return "reward.err.cost";
        if (Prompt.Length > MaxPrompt) return "reward.err.prompt";
        if (!HexColour.IsMatch(Color)) return "reward.err.color";
        return null;
    }

    /// <summary>The request body for Twitch's create and update custom reward calls.</summary>
    public object Body() => new Dictionary<string, object?>
    {
        ["title"] = Title.Trim(),
        ["cost"] = Cost,
        ["prompt"] = Prompt,
        ["background_color"] = Color.ToUpperInvariant(),
        ["is_enabled"] = Enabled,
        ["is_user_input_required"] = Input,
        ["should_redemptions_skip_request_queue"] = SkipQueue,
        ["is_global_cooldown_enabled"] = Cooldown > 0,
        ["global_cooldown_seconds"] = Math.Clamp(Cooldown, 0, MaxCooldown),
        ["is_max_per_stream_enabled"] = MaxPerStream > 0,
        ["max_per_stream"] = Math.Max(0, MaxPerStream),
        ["is_max_per_user_per_stream_enabled"] = MaxPerUser > 0,
        ["max_per_user_per_stream"] = Math.Max(0, MaxPerUser),
    };
}
