/*
 * Stored hotkey chords as the Hub reads them (HotkeyListener.TryParse): any case, modifier order
 * and common key spelling reads to the one chord, written back in the one stored form; what is not
 * a chord is refused.
 */
using Lanlevan.Hub.Input;

namespace Lanlevan.Tests;

public class InputTests
{
    [Theory]
    [InlineData("ctrl+shift+f9", "Ctrl+Shift+F9")]
    [InlineData("Shift+Win+a", "Win+Shift+A")]
    [InlineData("Alt + Escape", "Alt+Esc")]
    [InlineData("XButton1", "Mouse4")]
    [InlineData("Control+D1", "Ctrl+1")]
    [InlineData("NumPad7", "Num7")]
    [InlineData("Ctrl+=", "Ctrl+=")]
    public void A_chord_reads_back_to_one_stored_form(string text, string stored)
    {
        Assert.True(HotkeyListener.TryParse(text, out var chord));
        Assert.Equal(stored, chord.ToString());
        Assert.True(HotkeyListener.TryParse(stored, out var again));
        Assert.Equal(chord, again);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("Ctrl")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Hyper+A")]
    [InlineData("Ctrl+NoSuchKey")]
    public void What_is_not_a_chord_is_refused(string? text) =>
        Assert.False(HotkeyListener.TryParse(text, out _));
}
