/*
 * Holds one user-built reward and converts it three ways: to display text in a chosen language, to
 * a catalogue entry through ToDefinition, and to and from the wire copy sent between machines.
 * ToWire packs only the fields that mean something for the action and asks a describe callback for
 * each file's packed bytes. FromWire checks every field against what the form could have saved,
 * sends sound, screen and microphone actions through FileFromWire, and limits numbers and names
 * with Unit, Place and Shown. AllKeys is the one place that merges Key with ExtraKeys, and labels,
 * SameAs and the wire copy all read keys through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Protocol;

namespace Lanlevan.Core.Effects;

/// <summary>
/// A user-built effect (<c>Id</c> is <c>custom_…</c>). A key action has
/// one action and the key it works on; a sound action one per effect,
/// which plays while the effect is active and stops when it ends; a
/// screen action overlays a picture or plays a video over every screen.
/// </summary>
public sealed class CustomEffect
{
    /// <summary>
    /// NewId makes ids that start with IdPrefix; FromWire also requires only ASCII letters or
    /// digits after the prefix and at most 40 characters in all.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>What the effect does.</summary>
    public CustomAction Action { get; set; }
    /// <summary>The key the action works on; 0 means none.</summary>
    public int Key { get; set; }
    /// <summary>The other key of a swap; 0 means none.</summary>
    public int Key2 { get; set; }
    /// <summary>
    /// How long the effect runs. FromWire forces a press to 0 and clamps every other action to 1
    /// through MaxSeconds, and ToDefinition treats anything under 1 as 1 for actions that aren't
    /// instant.
    /// </summary>
    public int Seconds { get; set; }
    /// <summary>
    /// Combination keys after <see cref="Key"/>, kept in pressing
    /// order. A release combination like Ctrl, Alt, Delete is one keybind with
    /// several keys.
    /// </summary>
    public List<int> ExtraKeys { get; set; } = new();

    public const string IdPrefix = "custom_";
    /// <summary>
    /// 900 seconds, the upper clamp both wire readers put on Seconds.
    /// </summary>
    public const int MaxSeconds = 15 * 60;
    /// <summary>
    /// Shown cuts a received name to this many characters after dropping control characters and
    /// trimming.
    /// </summary>
    public const int MaxNameLength = 45;
    /// <summary>A reward has at most this many keys.</summary>
    public const int MaxKeys = 6;
    /// <summary>A user-chosen name, without a language tag: the one to show.</summary>
    public string? Name { get; set; }
    /// <summary>
    /// Used only when the language is Russian; NameIn falls back to Name when this is blank.
    /// </summary>
    public string? NameRu { get; set; }

    /// <summary>Whether the action works on several keys at once.</summary>
    public static bool TakesSeveralKeys(CustomAction action) =>
        action == CustomAction.PressKey || action == CustomAction.HoldKey || action == CustomAction.DisableKey;
    /// <summary>The sound or media file; null with none.</summary>
    public string? SoundFile { get; set; }
    /// <summary>How loud the sound is, 0–1 (50% = 0.5).</summary>
    public double Volume { get; set; } = 1;
    /// <summary>How a screen's picture appears and goes away.</summary>
    public MediaFade MediaFade { get; set; }
    /// <summary>How see-through the picture is, 0.05–1 (1 = solid).</summary>
    public double MediaOpacity { get; set; } = 1;
    /// <summary>Whether the picture fills the screen even if it's cut off.</summary>
    public bool MediaFill { get; set; }
    /// <summary>Whether to stretch the picture instead of cutting it.</summary>
    public bool MediaStretch { get; set; }
    /// <summary>Whether the ends get a soft blur instead of a straight cut.</summary>
    public bool MediaMask { get; set; }
    /// <summary>How soft the blurred ends are, 0–1.</summary>
    public double MediaSoftness { get; set; } = 0.75;
    /// <summary>The sound that plays with a screen's picture (may be null).</summary>
    public string? MediaSound { get; set; }
    /// <summary>
    /// Where playback starts, seconds; FileFromWire clamps it to between 0 and a day through Place.
    /// </summary>
    public double MediaStart { get; set; }
    /// <summary>Where to stop, seconds; 0 means the end.</summary>
    public double MediaEnd { get; set; }
    /// <summary>The key that turns the microphone to the file (0 = whenever the effect is on).</summary>
    public int TalkKey { get; set; }
    /// <summary>Whether the action plays a sound.</summary>
    [JsonIgnore] public bool IsSound => Action == CustomAction.PlaySound || Action == CustomAction.ReplaceMic;
    /// <summary>
    /// Only ShowMedia; ToWire writes every Media field as zero, false or null for any other action.
    /// </summary>
    [JsonIgnore] public bool IsMedia => Action == CustomAction.ShowMedia;
    /// <summary>Whether the action opens a sound or media file.</summary>
    [JsonIgnore] public bool UsesFile => IsSound || IsMedia;

    /// <summary>
    /// Whether what the reward does while running goes down a companion as
    /// well; see <see cref="EffectFiles.Sendable"/>.
    /// </summary>
    [JsonIgnore] public bool FitsCompanions => !UsesFile
        || (SoundFile is { Length: > 0 } && Files.All(EffectFiles.Sendable));

    /// <summary>The files the effect uses.</summary>
    [JsonIgnore] public IEnumerable<string> Files =>
        new[] { SoundFile, MediaSound }.OfType<string>().Where(f => f.Length > 0);
    /// <summary>Whether the action ends at once instead of running a while.</summary>
    [JsonIgnore] public bool IsInstant => Action == CustomAction.PressKey;
    /// <summary>Whether the action occupies the keyboard or mouse.</summary>
    [JsonIgnore] public bool InjectsInput =>
        Action is CustomAction.PressKey or CustomAction.HoldKey or CustomAction.SpamKey
        || (Action == CustomAction.ReplaceMic && TalkKey != 0);
    /// <summary>
    /// Ten characters of a fresh Guid's N format, which has hex digits only, follow the prefix,
    /// giving a 17-character id that passes FromWire's letter-or-digit and length checks.
    /// </summary>
    public static string NewId() => IdPrefix + Guid.NewGuid().ToString("N")[..10];

    /// <summary>Whether the id belongs to a custom effect.</summary>
    public static bool IsCustomId(string id) => id.StartsWith(IdPrefix, StringComparison.Ordinal);

    /// <summary>The name to show in <paramref name="language"/>.</summary>
    public string NameIn(Language language)
    {
        // Russian prefers the Russian name; any other language, or a blank Russian name, falls to
        // Name.
        if (language == Language.Russian && !string.IsNullOrWhiteSpace(NameRu))
            return NameRu.Trim();
        if (!string.IsNullOrWhiteSpace(Name))
            return Name.Trim();
        // The action alone says what a sound or a screen does.
        if (UsesFile)
            return Strings.Get($"custom.action.{Action}", language);
        // A key action with no typed name gets a name built from its keys and its swap partner.
        return AutoNameIn(language);
    }

    /// <summary>The name the action gets by itself, from its keys.</summary>
    public string AutoNameIn(Language language) => string.Format(
        Strings.Get($"custom.name.{Action}", language), KeysLabel(language), KeyNames.Label(Key2, language));

    /// <summary>The keys the effect works on, joined for a headline.</summary>
    public string KeysLabel(Language language) =>
        string.Join(", ", AllKeys.Select(k => KeyNames.Label(k, language)));

    /// <summary>Every key the effect works on, in pressing order.</summary>
    [JsonIgnore] public IReadOnlyList<int> AllKeys =>
        TakesSeveralKeys(Action)
            ? new[] { Key }.Concat(ExtraKeys ?? new()).Where(k => k != 0).Distinct().Take(MaxKeys).ToList()
            : new[] { Key };

    /// <summary>What the effect does, in <paramref name="language"/>.</summary>
    public string DescriptionIn(Language language) => string.Format(
        Strings.Get($"custom.desc.{Action}", language),
        KeysLabel(language), KeyNames.Label(Key2, language), Path.GetFileName(SoundFile ?? ""));

    /// <summary>
    /// Whether the two would do the same thing. Their ids, names, sounds and
    /// lengths don't count: this is for spotting a reward that's in the list
    /// already. A swap means either order.
    /// </summary>
    public bool SameAs(CustomEffect other)
    {
        // A file action never counts as the same as another, so two identical sounds or screens
        // are never flagged as duplicates.
        if (Action != other.Action || UsesFile || other.UsesFile)
            return false;
        // Keys are compared as sorted lists, so pressing 65 then 66 matches pressing 66 then 65;
        // AllKeys has already dropped zeros and repeats.
        var same = Key2 == other.Key2 && AllKeys.Order().SequenceEqual(other.AllKeys.Order());
        // A swap of A with B does what a swap of B with A does, so crossed keys match as well.
        var mirrored = Action == CustomAction.SwapKeys && Key == other.Key2 && Key2 == other.Key;
        return same || mirrored;
    }

    /// <summary>
    /// MemberwiseClone would leave both copies sharing one ExtraKeys list, so the copy gets a list
    /// of its own, and a null list becomes an empty one; every other member is a value or a string.
    /// </summary>
    public CustomEffect Clone()
    {
        var copy = (CustomEffect)MemberwiseClone();
        copy.ExtraKeys = new List<int>(ExtraKeys ?? new());
        return copy;
    }

    /// <summary>
    /// The copy the driver's side carries, with a sound or a media file's
    /// bytes packed; null when the effect uses a file and the bytes weren't
    /// there to pack.
    /// </summary>
    public CustomEffectWire? ToWire(Func<string, FileRefWire?>? describe = null)
    {
        FileRefWire? sound = null;
        FileRefWire? media = null;
        if (UsesFile)
        {
            // A file action needs a describe callback and a main file it can describe; without
            // either the whole copy is null instead of one with no file.
            if (describe is null || SoundFile is not { Length: > 0 } soundFile
                || describe(soundFile) is not { } direct) return null;
            sound = direct;
            // Both pack their own bytes: a movie's sound may be a sound file,
            // and that one has to travel as well or it never plays.
            if (IsMedia && MediaSound is { Length: > 0 } movieSound)
                media = describe(movieSound);
        }
        // Fields the action ignores go out as 0, false or null, so what the effect still holds for
        // them never travels. ExtraKeys is AllKeys without its first entry: keys [65, 66, 67] send
        // ExtraKeys [66, 67], and a single key sends null.
        return new CustomEffectWire
        {
            Id = Id, Action = Action.ToString(),
            Key = Key, Key2 = Key2, Seconds = Seconds,
            ExtraKeys = AllKeys.Count > 1 ? AllKeys.Skip(1).ToList() : null,
            Name = string.IsNullOrWhiteSpace(Name) ? null : Name,
            NameRu = string.IsNullOrWhiteSpace(NameRu) ? null : NameRu,
            File = sound, Sound = media,
            Volume = UsesFile ? Volume : 0,
            MediaFade = IsMedia ? MediaFade.ToString() : null,
            MediaOpacity = IsMedia ? MediaOpacity : 0,
            MediaFill = IsMedia && MediaFill,
            MediaStretch = IsMedia && MediaStretch,
            MediaMask = IsMedia && MediaMask,
            MediaSoftness = IsMedia ? MediaSoftness : 0,
            MediaStart = IsMedia ? MediaStart : 0,
            MediaEnd = IsMedia ? MediaEnd : 0,
            // Carried only where it means something.
            TalkKey = Action == CustomAction.ReplaceMic ? TalkKey : 0,
        };
    }

    /// <summary>
    /// The files inside a wire's sound and media file references.
    /// </summary>
    public static IReadOnlyList<FileRefWire> FilesOf(CustomEffectWire? wire) =>
        new[] { wire?.File?.Cleaned(), wire?.Sound?.Cleaned() }.OfType<FileRefWire>().ToList();

    /// <summary>Reads the driver's copy back; null if it's not one the form could have saved.
    /// A reward that named anything else, or a sound or movie with no file to play,
    /// doesn't get in.</summary>
    public static CustomEffect? FromWire(CustomEffectWire? wire, string effectId,
        Func<FileRefWire, string>? fileAt = null)
    {
        // The wire id must equal the id the caller expects, so a copy can't land under another
        // reward.
        if (wire?.Id is null || wire.Id != effectId) return null;
        // Only the prefix plus ASCII letters or digits, up to 40 characters, gets through.
        if (!IsCustomId(wire.Id) || wire.Id.Length > 40
            || wire.Id.Skip(IdPrefix.Length).Any(c => !char.IsAsciiLetterOrDigit(c))) return null;
        // Enum.TryParse also accepts numeric strings such as "99", so IsDefined is needed to turn
        // away values that name no action.
        if (!Enum.TryParse(wire.Action, out CustomAction action) || !Enum.IsDefined(action)) return null;
        // File actions carry no keys and are checked by their own rules.
        if (action is CustomAction.PlaySound or CustomAction.ShowMedia or CustomAction.ReplaceMic)
            return FileFromWire(wire, wire.Id, action, fileAt);
        if (!KeyNames.IsValid(wire.Key)) return null;
        // Only pressing or disabling may take a mouse button.
        var mouseAllowed = action == CustomAction.PressKey || action == CustomAction.DisableKey;
        if (KeyNames.IsMouse(wire.Key) && !mouseAllowed) return null;
        // A swap needs a second keyboard key that differs from the first; a key swapped with
        // itself or with a mouse button is refused.
        if (action == CustomAction.SwapKeys
            && (!KeyNames.IsValid(wire.Key2) || KeyNames.IsMouse(wire.Key2) || wire.Key2 == wire.Key))
            return null;
        // Single-key actions ignore any extra keys sent; a null list counts as empty.
        var extra = TakesSeveralKeys(action) ? wire.ExtraKeys ?? new List<int>() : new List<int>();
        // Key plus at most five extras makes the six-key limit; six extras would make seven keys,
        // and the copy is refused rather than trimmed.
        if (extra.Count > MaxKeys - 1
            || extra.Any(k => !KeyNames.IsValid(k) || (KeyNames.IsMouse(k) && !mouseAllowed)))
            return null;
        // Key2 is kept only for a swap, and a press gets 0 seconds because it ends at once; other
        // actions clamp, so 0 becomes 1 and 5000 becomes 900.
        return new CustomEffect
        {
            Id = wire.Id,
            Action = action,
            Key = wire.Key,
            Key2 = action == CustomAction.SwapKeys ? wire.Key2 : 0,
            Seconds = action == CustomAction.PressKey ? 0 : Math.Clamp(wire.Seconds, 1, MaxSeconds),
            ExtraKeys = extra.ToList(),
            Name = Shown(wire.Name), NameRu = Shown(wire.NameRu),
        };
    }

    /// <summary>
    /// Reads a sound or media action's wire copy, along with the bytes of its
    /// files; null when a file hasn't arrived yet or is one the form couldn't
    /// have saved.
    /// </summary>
    private static CustomEffect? FileFromWire(CustomEffectWire wire, string id, CustomAction action,
        Func<FileRefWire, string>? fileAt)
    {
        // Without a fileAt callback or a main file reference there is nothing to read, so the copy
        // is refused.
        if (fileAt is null || wire.File?.Cleaned() is not { } file) return null;
        // A screen action must name a media extension, every other file action a sound extension.
        var allowed = action == CustomAction.ShowMedia ? Screen.MediaSource.Extensions : EffectFiles.SoundExtensions;
        // fileAt turns the reference into a local path; a null path means the bytes haven't
        // arrived, so the effect waits.
        if (!allowed.Contains(file.Ext) || fileAt(file) is not { } soundFile) return null;
        // A video plays its own sound; an image may bring a sound file.
        string? mediaSound = null;
        // A picture's sound with a wrong extension is dropped on its own; the picture itself still
        // gets in.
        if (action == CustomAction.ShowMedia && !Screen.MediaSource.IsVideoFile(soundFile)
            && wire.Sound?.Cleaned() is { } sound && EffectFiles.SoundExtensions.Contains(sound.Ext))
            mediaSound = fileAt(sound);
        // A talk-button can only be a key; anything else falls back to always-on.
        var talkKey = action == CustomAction.ReplaceMic && KeyNames.IsValid(wire.TalkKey) ? wire.TalkKey : 0;
        // The end mark is kept only past the start: start 10 and end 4 gives 0, which means play
        // to the end. Opacity is raised to at least 0.05 after Unit, so a picture is never fully
        // see-through.
        return new CustomEffect
        {
            Id = id,
            Action = action,
            Seconds = Math.Clamp(wire.Seconds, 1, MaxSeconds),
            Name = Shown(wire.Name), NameRu = Shown(wire.NameRu),
            SoundFile = soundFile, MediaSound = mediaSound,
            Volume = Unit(wire.Volume),
            MediaFade = Enum.TryParse(wire.MediaFade, out MediaFade fade) && Enum.IsDefined(fade) ? fade : MediaFade.None,
            MediaOpacity = Math.Clamp(Unit(wire.MediaOpacity), 0.05, 1),
            MediaFill = wire.MediaFill, MediaStretch = wire.MediaStretch, MediaMask = wire.MediaMask,
            MediaSoftness = Unit(wire.MediaSoftness),
            MediaStart = Place(wire.MediaStart),
            MediaEnd = Place(wire.MediaEnd) is var end && end > Place(wire.MediaStart) ? end : 0,
            TalkKey = talkKey,
        };
    }

    /// <summary>Between 0 and 1, or 0 where the value isn't a number.</summary>
    private static double Unit(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

    /// <summary>A seconds position between 0 and a day, or 0 where the value isn't a number.</summary>
    private static double Place(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 24 * 60 * 60) : 0;

    /// <summary>A name with anything nobody typed cut away, or null.</summary>
    private static string? Shown(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        // Control characters are removed before trimming, so a name of only NUL characters, which
        // isn't whitespace, ends up empty and becomes null below.
        var shown = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (shown.Length == 0)
            return null;
        // A 60-character name keeps its first 45 characters.
        return shown.Length <= MaxNameLength ? shown : shown[..MaxNameLength];
    }

    /// <summary>This reward, written as a catalogue entry.</summary>
    public EffectDefinition ToDefinition()
    {
        // Sound and microphone actions are audio, screen actions visual, every key action input.
        var category = IsSound ? EffectCategory.Audio
            : IsMedia ? EffectCategory.Visual
            : EffectCategory.Input;
        // A press lasts zero; anything else lasts at least a second, so Seconds of 0 becomes one
        // second.
        var duration = TimeSpan.FromSeconds(IsInstant ? 0 : Math.Max(1, Seconds));
        // Every custom reward gets this same SuggestedCost, the number the built-in entries also
        // give there.
        var cooldown = 1500;
        var injects = InjectsInput;
        // Only a screen action RequiresBorderlessWindow, and any action that injects input says so
        // (InjectsInput); the entry keeps this very object as its custom effect.
        return new EffectDefinition(Id, category, duration, cooldown,
            RequiresBorderlessWindow: IsMedia, InjectsInput: injects, AffectsRawInput: true, Custom: this);
    }
}
