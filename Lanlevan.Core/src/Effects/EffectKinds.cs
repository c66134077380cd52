/*
 * The small enumerations of the effect model. Their names travel as text: on the relay wire
 * (CustomAction, MediaFade), in string keys (custom.*.{Action}, category.{Category}) and, lower-cased,
 * to the widget pages (EffectGroup).
 */
namespace Lanlevan.Core.Effects;

/// <summary>What a streamer's own effect does.</summary>
public enum CustomAction
{
    PressKey,
    HoldKey,
    DisableKey,
    SpamKey,
    SwapKeys,
    PlaySound,
    ReplaceMic,
    ShowMedia,
}

/// <summary>How shown media fades; the number is the shader's fade parameter.</summary>
public enum MediaFade
{
    None = 0,
    /// <summary>Fades away over the whole time.</summary>
    Out = 1,
    /// <summary>Fades in, then out.</summary>
    InOut = 2,
}

public enum EffectCategory
{
    Input,
    Visual,
    Audio,
    Stream,
}

/// <summary>The section an effect is listed under and the colour of its reward.</summary>
public enum EffectGroup
{
    Keyboard,
    Mouse,
    Screen,
    Sound,
}
