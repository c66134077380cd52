/*
 * Drives the hub window's interactive state: the wait-queue banner and pill, the relay status
 * line, the streamer and companion cards, a colour popup with an optional alpha strip, the effect
 * tiles and the rewards expander. Relay callbacks are queued onto the window's dispatcher, and a
 * non-null _queuePlace makes the queue text win over the plain connection status. Every roster
 * change is saved, pushed to the widget and followed by a full rebuild of the card list rather
 * than an in-place update. The colour popup gets its target from _colourSlot or a _colourCommit
 * callback, previews by changing the card's own brush, and commits only when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime;
using Lanlevan.Core;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfShapes = System.Windows.Shapes;
using Lanlevan.Core.Targeting;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    /// <summary>
    /// The place in line, or nothing on screen.
    /// </summary>
    private void ShowQueue((int Position, int Length)? queue)
    {
        // A null tuple means the viewer is not queued; the banner and the pill both follow this
        // one flag.
        var visible = queue != null;
        QueueBanner.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        QueuePill.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        var dots = new[] { QueueDot1, QueueDot2, QueueDot3 };
        for (var i = 0; i < dots.Length; i++)
        {
            if (!visible)
            {
                // the queue is over: the animation is dropped so the dots go back to their own opacity.
                dots[i].BeginAnimation(UIElement.OpacityProperty, null);
                continue;
            }
            // a dot fades 20% → 100% → 20%, each one starting a little after the one before.
            // a dot that is already animating is left alone, so it does not restart.
            if (dots[i].HasAnimatedProperties)
            {
                continue;
            }
            // With a 500 ms fade each way and a 200 ms step, the third dot (i = 2) starts 400 ms
            // in, so the three dots pulse one after another.
            dots[i].BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = 0.2, To = 1,
                Duration = TimeSpan.FromMilliseconds(500), AutoReverse = true,
                BeginTime = TimeSpan.FromMilliseconds(200 * i), RepeatBehavior = RepeatBehavior.Forever,
            });
        }
        // The positional pattern takes the tuple apart; when it is null the texts are left as they
        // were, because their containers are already collapsed.
        if (queue is not var (position, length))
        {
            return;
        }
        QueuePosition.Text = position.ToString();
        QueueLength.Text = $"/ {length}";
        // The banner body and the pill both get position, then length, as their format arguments.
        Gold.Set(QueueBody, string.Format(Strings.Get("queue.body"), position, length));
        QueuePillText.Text = string.Format(Strings.Get("queue.pill"), position, length);
    }

    private void OnQueuePillClick(object sender, MouseButtonEventArgs e)
    {
        Tabs.SelectedIndex = 0;
    }

    /// <summary>
    /// The body reads and writes controls, so BeginInvoke queues it on the window's dispatcher
    /// without blocking the thread that raised the event.
    /// </summary>
    private void OnRelayStateChanged(bool connected) => Dispatcher.BeginInvoke(() =>
    {
        // while waiting in line, a disconnect does not paint over the only line that explains the wait.
        if (!connected && _queuePlace != null)
        {
            return;
        }
        // Disconnected gives the disconnected text, connected and resting gives the resting text,
        // otherwise connected; only connected and not resting gets the primary text brush.
        if (_queuePlace == null)
        {
            RelayStatusText.Text = Strings.Get(connected == false ? "conn.relayDisconnected"
                : _hub.Relay.IsResting ? "conn.resting" : "conn.relayConnected");
            RelayStatusText.Foreground = connected && !_hub.Relay.IsResting
                ? Palette.Text : Palette.TextSecondary;
        }

        // The cards read online state and RelayShaky, so a relay change has to rebuild them.
        RebuildSlotCards();
    });


    private void OnRelayQueueChanged((int Position, int Length)? queue) => Dispatcher.BeginInvoke(() =>
    {
        // Stored before anything else so that the guard in OnRelayStateChanged sees the queue as
        // it is now.
        _queuePlace = queue;
        ShowQueue(queue);
        if (queue is not var (position, length))
        {
            // Leaving the queue: _queuePlace is now null, so this call is not blocked and puts
            // back the normal status. It goes through BeginInvoke again, so it runs on a later
            // dispatcher turn.
            OnRelayStateChanged(_hub.Relay.IsConnected);
            return;
        }

        RelayStatusText.Text = string.Format(Strings.Get("conn.queued"), position, length);
        // While queued, this status replaces whatever OnRelayStateChanged last wrote.
        RelayStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xA3, 0x3E));
    });

    private void OnRefundToggleClick(object sender, RoutedEventArgs e)
    {
        // IsChecked is a bool?, so only a tick counts; an unset (null) state saves false. The
        // config is saved on every click.
        _hub.Config.RefundEverything = RefundEverythingBox.IsChecked == true;
        _hub.SaveConfig();
    }

    // ---- slots tab -----------------------------------------------------------

    private void LoadSlotsTab()
    {
        RebuildSlotCards();
    }
    /// <summary>
    /// Streamer first, always, then the companions, with an add card while there is room.
    /// Ordered by <see cref="CompanionSlot.Slot"/> rather than storage position, so removing one doesn't
    /// shuffle the rest.
    /// </summary>
    private void RebuildSlotCards()
    {
        List<SlotCard> cards = [BuildStreamerCard()];
        // The cast gives an integer sort key, so cards follow slot numbers whatever order Slots is
        // stored in.
        cards.AddRange(_hub.Roster.Slots.OrderBy(slot => (int)slot.Slot).Select(BuildCard));
        // Count - 1 leaves out the streamer card; for example, with 3 companion slots and 2
        // companions, 2 < 3 and the add card is appended. SlotNumber 0 marks it as no real slot.
        if ((cards.Count - 1) < TargetSlotExtensions.CompanionSlots.Count)
        {
            cards.Add(new SlotCard { SlotNumber = 0, IsAdd = true });
        }
        // A new list is assigned each time; the existing cards are never updated in place.
        SlotCards.ItemsSource = cards;
    }


    /// <summary>
    /// SlotNumber 1 is the streamer marker that the colour, name and icon handlers test with slot
    /// == 1. Its status brush is always online because this card stands for this PC.
    /// </summary>
    private SlotCard BuildStreamerCard() => new()
    {
        SlotNumber = 1,
        IsStreamer = true,
        Name = _hub.Roster.StreamerName,
        DefaultName = TargetSlot.Streamer.DefaultName(),
        StatusText = Strings.Get("slots.status.thisPc"),
        ColourBrush = BrushFor(_hub.Roster.ColourFor(TargetSlot.Streamer)),
        StatusBrush = PlayerOnline,
    };
    /// <summary>
    /// Three states, because "online" that is not online for the user in front of us is
    /// the lie this UI was written to refuse. Weak is amber: connected, but over a shaky relay.
    /// </summary>
    private SlotCard BuildCard(CompanionSlot slot)
    {
        var connected = _hub.Targets.IsOnline(slot.Slot);
        // _revealedCodes is toggled per slot by OnToggleCodeClick and outlives each rebuild.
        var revealed = _revealedCodes.Contains(slot.Slot);
        // shaky rides on connected: a dropped connection reads as offline, not weak.
        var shaky = connected && _hub.RelayShaky;
        // Brush order: shaky gives PlayerWeak, otherwise connected gives PlayerOnline, otherwise
        // PlayerOffline. The code stays masked unless its slot is in _revealedCodes.
        return new SlotCard
        {
            SlotNumber = (int)slot.Slot,
            Name = slot.Name,
            DefaultName = slot.Slot.DefaultName(),
            StatusText = shaky ? Strings.Get("slots.status.weak") : slot.StatusText,
            CodeDisplay = revealed ? slot.PairingCode : Strings.Get("slots.codeHidden"),
            RevealLabel = Strings.Get(revealed ? "slots.hide" : "slots.reveal"),
            ColourBrush = BrushFor(_hub.Roster.ColourFor(slot.Slot)),
            StatusBrush = shaky ? PlayerWeak : connected ? PlayerOnline : PlayerOffline,
        };
    }

    /// <summary>
    /// A colour that cannot be parsed falls back to gray, so the card still draws.
    /// </summary>
    private static SolidColorBrush BrushFor(string colour) =>
        new(ParseColour(colour) ?? Colors.Gray);

    /// <summary>Storage is opaque ⇒ no alpha component.</summary>
    private static Color? ParseColour(string text)
    {
        try
        {
            // A null text throws on Trim and, like a bad format, is caught and returns null.
            var value = text.Trim();
            if (value.Length > 0 && value[0] != '#')
            {
                // A value without '#' gets one, so "3A7BD5" becomes "#3A7BD5" before
                // ColorConverter reads it.
                value = "#" + value;
            }
            return (Color)ColorConverter.ConvertFromString(value);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Six uppercase hex digits with the alpha dropped; roster colours are compared as strings
    /// against this form in OnColourPopupClosed.
    /// </summary>
    private static string Hex(Color colour) =>
        $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}";

    /// <summary>
    /// The clicked element's Tag carries the slot number as an int; any other sender yields null.
    /// </summary>
    private CompanionSlot? SlotFrom(object sender) =>
        sender is FrameworkElement { Tag: int slot }
            ? _hub.Roster.Find((TargetSlot)slot)
            : null;

    /// <summary>
    /// Names and colours also show in the manual panel and the rewards tab, so all three are
    /// reloaded together.
    /// </summary>
    private void RefreshSlots()
    {
        RebuildSlotCards();
        LoadManualPanel();
        LoadRewardsTab();
    }

    // ---- colour picker -------------------------------------------------------

    private void OnPickColourClick(object sender, RoutedEventArgs e)
    {
        // The Tag gives the slot to commit to on close, and the DataContext gives the card whose
        // brush is used for the preview.
        if (sender is not Button { Tag: int slot } button
            || button.DataContext is not SlotCard card)
        {
            return;
        }

        _colourSlot = slot;
        _colourBrush = card.ColourBrush;
        // If setting the wheel raises OnColourWheelChanged, this flag stops it from calling
        // _colourLive or rewriting the hex box while the popup is being filled in.
        _settingColour = true;
        // _colourBrush is the card's own brush instance, so from here on wheel moves recolour that
        // card directly.
        ColourWheel.Color = card.ColourBrush.Color;
        ColourHexBox.Text = Hex(card.ColourBrush.Color);
        _settingColour = false;
        ColourPopup.PlacementTarget = button;
        ColourPopup.IsOpen = true;
    }

    /// <summary>
    /// Live preview. Mutates the brush the card knows, because the storage is
    /// rebuilt only on commit — the wheel drags at 60 fps and the file should not
    /// feel that.
    /// </summary>
    private void OnColourWheelChanged(object? sender, EventArgs e)
    {
        if (_colourBrush == null)
        {
            return;
        }

        // In alpha mode the picked colour carries _colourAlpha; otherwise it is forced opaque.
        var colour = PickedColour();
        _colourBrush.Color = colour;
        ShowAlpha();
        if (!_settingColour)
        {
            // _colourLive is a callback for picks that are not companion cards; it is null
            // otherwise, and the close handler clears it.
            _colourLive?.Invoke(colour);
        }
        // the hex never holds a colour different from the result.
        // but the hex is not redrawn while being typed into — the caret would hop to the end over
        // every letter — so it gets written when the wheel moves, and when it loses focus.
        if (!_settingColour && !ColourHexBox.IsKeyboardFocused)
        {
            // Focus on the box means the user is typing, so it is left alone until commit or
            // Enter.
            ColourHexBox.Text = PickedHex();
        }
    }

    private void OnColourHexCommitted(object sender, RoutedEventArgs e)
    {
        // In alpha mode an eight-digit entry sets both the alpha and the wheel; the handler is
        // called directly because changing only the alpha may not move the wheel, and the preview,
        // strip and live callback must still follow.
        if (_colourAlpha is { } current && ParseCss(ColourHexBox.Text) is { } parsed)
        {
            _colourAlpha = parsed.A;
            ColourWheel.Color = Color.FromRgb(parsed.R, parsed.G, parsed.B);
            OnColourWheelChanged(null, EventArgs.Empty);
        }
        else if (ParseColour(ColourHexBox.Text) is { } colour)
        {
            ColourWheel.Color = colour;
        }
        // Always rewritten to the normal form, so text that could not be parsed snaps back to the
        // current pick.
        ColourHexBox.Text = PickedHex();
    }

    /// <summary>
    /// Puts the popup in or out of colour mode: with a value the alpha strip is shown and its
    /// alpha is part of the pick, so the hex box reads #RRGGBBAA.
    /// </summary>
    private void PickAlpha(byte? alpha)
    {
        // Null hides the strip and makes ShowAlpha and the wheel handler skip alpha; a byte turns
        // alpha mode on.
        _colourAlpha = alpha;
        ColourAlphaRow.Visibility = alpha == null ? Visibility.Collapsed : Visibility.Visible;
        ShowAlpha();
    }

    private Color PickedColour() => _colourAlpha is { } alpha
        ? Color.FromArgb(alpha, ColourWheel.Color.R, ColourWheel.Color.G, ColourWheel.Color.B)
        : Color.FromRgb(ColourWheel.Color.R, ColourWheel.Color.G, ColourWheel.Color.B);

    /// <summary>
    /// Hex8 writes RRGGBBAA, the same order ParseCss reads.
    /// </summary>
    private string PickedHex() => _colourAlpha != null ? Hex8(PickedColour()) : Hex(ColourWheel.Color);

    /// <summary>
    /// The strip runs from the picked colour fully transparent to fully opaque; the percentage and
    /// the thumb follow the alpha.
    /// </summary>
    private void ShowAlpha()
    {
        if (_colourAlpha is not { } alpha)
        {
            return;
        }
        var colour = ColourWheel.Color;
        ColourAlphaFrom.Color = Color.FromArgb(0, colour.R, colour.G, colour.B);
        ColourAlphaTo.Color = Color.FromRgb(colour.R, colour.G, colour.B);
        // The percentage is alpha / 2.55 rounded, so alpha 128 gives 50.2, shown as 50%.
        ColourAlphaText.Text = $"{Math.Round(alpha / 2.55)}%";
        // Before the first layout ActualWidth is 0, so a 200-pixel width is assumed.
        var width = ColourAlphaBar.ActualWidth > 0 ? ColourAlphaBar.ActualWidth : 200;
        // The thumb travels the bar width less its own width, so at 255 its right edge meets the
        // end; for example width 200, thumb 12, alpha 128 gives 128/255 × 188 ≈ 94.
        Canvas.SetLeft(ColourAlphaThumb, alpha / 255.0 * (width - ColourAlphaThumb.Width));
    }

    /// <summary>
    /// From the strip, by drag and by the wheel; an unchanged value does nothing.
    /// </summary>
    private void SetAlpha(byte alpha)
    {
        // An equal value skips the repaint and the live callback that a drag would otherwise send
        // on every mouse move.
        if (_colourAlpha == alpha)
        {
            return;
        }
        _colourAlpha = alpha;
        OnColourWheelChanged(null, EventArgs.Empty);
    }

    private void AlphaAt(Point point)
    {
        // At least 1 so the division below never divides by zero when the bar is narrower than the
        // thumb or not yet laid out.
        var travel = Math.Max(1, ColourAlphaBar.ActualWidth - ColourAlphaThumb.Width);
        // The pointer is taken as the thumb's centre; with travel 188 and thumb 12, X = 100 gives
        // (100 − 6) / 188 = 0.5, and Math.Round(127.5) rounds to even, giving alpha 128.
        var t = Math.Clamp((point.X - ColourAlphaThumb.Width / 2) / travel, 0, 1);
        SetAlpha((byte)Math.Round(t * 255));
    }

    private void OnColourAlphaDown(object sender, MouseButtonEventArgs e)
    {
        _draggingAlpha = true;
        // Capture keeps move and up events coming to the bar while the pointer is dragged outside
        // it.
        ColourAlphaBar.CaptureMouse();
        AlphaAt(e.GetPosition(ColourAlphaBar));
    }

    private void OnColourAlphaMove(object sender, MouseEventArgs e)
    {
        if (_draggingAlpha)
        {
            AlphaAt(e.GetPosition(ColourAlphaBar));
        }
    }

    private void OnColourAlphaUp(object sender, MouseButtonEventArgs e)
    {
        _draggingAlpha = false;
        ColourAlphaBar.ReleaseMouseCapture();
    }

    // the wheel steps the alpha by 1%.
    private void OnColourAlphaWheel(object sender, MouseWheelEventArgs e)
    {
        if (_colourAlpha is not { } alpha)
        {
            return;
        }
        // Each event moves exactly one percent in the sign of Delta, whatever the notch size;
        // alpha 128 is 50%, one step up gives 51%, and 51 × 2.55 = 130.05 rounds to 130.
        var percent = Math.Clamp(Math.Round(alpha / 2.55) + Math.Sign(e.Delta), 0, 100);
        SetAlpha((byte)Math.Round(percent * 2.55));
        // Marked handled so the wheel does not also scroll a parent.
        e.Handled = true;
    }

    /// <summary>
    /// A #RRGGBB or #RRGGBBAA the user typed. Only eight digits carry alpha; six are read as opaque.
    /// </summary>
    internal static Color? ParseCss(string text)
    {
        // Null is read as empty, and any number of leading '#' characters are removed.
        var value = (text ?? "").Trim().TrimStart('#');
        // Only six or eight hex digits pass, so the value always fits in a uint.
        if ((value.Length != 6 && value.Length != 8)
            || !uint.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out var rgba))
        {
            return null;
        }
        // Six digits are RRGGBB in the low 24 bits. Eight are RRGGBBAA, so the low byte is alpha:
        // "11223380" gives A 0x80, R 0x11, G 0x22, B 0x33.
        return value.Length == 6
            ? Color.FromRgb((byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba)
            : Color.FromArgb((byte)rgba, (byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8));
    }

    internal static string Hex8(Color colour) =>
        $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}{colour.A:X2}";

    private void OnColourHexKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter commits; other keys just type.
        if (e.Key == Key.Enter)
        {
            OnColourHexCommitted(sender, e);
        }
    }

    /// <summary>
    /// Closing raises the popup's Closed handler, which is where the pick is committed.
    /// </summary>
    private void OnColourDoneClick(object sender, RoutedEventArgs e) =>
        ColourPopup.IsOpen = false;

    private void OnColourPopupClosed(object? sender, EventArgs e)
    {
        // a colour picked for something other than a companion: the caller commits it.
        if (_colourCommit != null)
        {
            // The callback is held locally and every field is cleared first, so a callback that
            // opens a new pick starts from clean state and is not wiped afterwards.
            var commit = _colourCommit;
            _colourCommit = null;
            _colourLive = null;
            _colourBrush = null;
            // the hex, with the alpha — for a #RRGGBBAA that was typed. the wheel alone would drop AA
            // and the colour the user confirmed would not be the one committed.
            if (_colourAlpha is not null && ParseCss(ColourHexBox.Text) is { } pickedAlpha)
            {
                _colourAlpha = pickedAlpha.A;
                ColourWheel.Color = Color.FromRgb(pickedAlpha.R, pickedAlpha.G, pickedAlpha.B);
            }
            else if (ParseColour(ColourHexBox.Text) is { } typed && typed != ColourWheel.Color)
            {
                // a hex typed without committing is still what Done commits.
                ColourWheel.Color = typed;
            }
            // the colour with which it was confirmed — the wheel plus the strip's own alpha.
            var colour = PickedColour();
            PickAlpha(null);
            commit(colour);
            return;
        }

        // Neither a callback nor a slot means no pick was started, so closing does nothing.
        if (_colourSlot is not int slot)
        {
            return;
        }

        // Cleared up front so a later close without a fresh open does nothing.
        _colourSlot = null;
        _colourBrush = null;
        // a hex typed without committing is still what Done commits.
        if (ParseColour(ColourHexBox.Text) is { } hexColour && hexColour != ColourWheel.Color)
        {
            ColourWheel.Color = hexColour;
        }
        // The card path stores six-digit RGB only; any alpha is dropped.
        var hex = Hex(ColourWheel.Color);

        if (slot == 1)
        {
            // the streamer is the configured "colour" rather than a companion.
            if (hex == _hub.Roster.StreamerColour)
            {
                return;
            }
            _hub.Roster.StreamerColour = hex;
        }
        else
        {
            var found = _hub.Roster.Find((TargetSlot)slot);
            // A slot removed while the popup was open, or an unchanged colour, leaves everything
            // as it is.
            if (found == null || found.Colour == hex)
            {
                return;
            }
            found.Colour = hex;
        }
        // Save first, then push to the widget, then rebuild every panel that shows the colour.
        _hub.SaveRoster();
        _hub.Widget.Refresh();
        RefreshSlots();
    }

    // ---- slot management -----------------------------------------------------

    private async void OnAddSlotClick(object sender, RoutedEventArgs e)
    {
        // AddSlot returns null when there is no free slot; the warning is logged and nothing else
        // changes.
        if (_hub.AddSlot() == null)
        {
            _hub.Log.Warn(Strings.Get("slots.full"));
            return;
        }
        RefreshSlots();
        await EnsureRelayConnectedAsync();
    }
    /// <summary>
    /// The relay is what hands a new companion its code. When it is not connected, it is restarted so
    /// the code that just appeared goes somewhere.
    /// </summary>
    private async Task EnsureRelayConnectedAsync()
    {
        // A connected relay is left alone; only a disconnected one is restarted.
        if (_hub.Relay.IsConnected)
        {
            return;
        }
        await _hub.Relay.RestartAsync();
    }

    /// <summary>
    /// Enter commits the rename: it moves keyboard focus away, which is what LostFocus keys on, and the
    /// same check stops the second firing from seeing the name already committed.
    /// </summary>
    private void OnSlotNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box)
        {
            return;
        }
        Keyboard.ClearFocus();
        // Keyboard focus and logical focus within the box's focus scope are both cleared, so the
        // box loses focus.
        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(box), null);
        // Called directly as well; whichever of this call and the LostFocus firing comes second
        // finds the name unchanged and returns early.
        OnSlotNameChanged(box, e);
    }

    /// <summary>
    /// Empty reverts to the default.
    /// </summary>
    private void OnSlotNameChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box || box.DataContext is not SlotCard card)
        {
            return;
        }

        // A blank or whitespace-only entry falls back to the card's default name, and the box
        // shows the trimmed result.
        var name = box.Text.Trim();
        if (name.Length == 0)
        {
            name = card.DefaultName;
        }
        box.Text = name;

        // The streamer name lives on the roster itself; a companion's lives on its slot, found by
        // number.
        if (card.SlotNumber == 1)
        {
            if (name == _hub.Roster.StreamerName) return;
            _hub.Roster.StreamerName = name;
        }
        else
        {
            var found = _hub.Roster.Find((TargetSlot)card.SlotNumber);
            if (found == null || name == found.Name) return;
            found.Name = name;
        }
        // The slot cards are not rebuilt here; the box already shows the committed name.
        _hub.SaveRoster();
        LoadManualPanel();
        LoadRewardsTab();
        _hub.Widget.Refresh();
    }

    private void OnRemoveSlotClick(object sender, RoutedEventArgs e)
    {
        if (SlotFrom(sender) is not { } slot) return;
        _hub.RemoveSlot(slot);
        // Removing the reveal flag means a companion later added on the same slot number starts
        // with its code hidden.
        _revealedCodes.Remove(slot.Slot);
        RefreshSlots();
    }

    private void OnRegenerateCodeClick(object sender, RoutedEventArgs e)
    {
        if (SlotFrom(sender) is not { } slot) return;
        _hub.RegenerateCode(slot);
        RefreshSlots();
    }

    private void OnToggleCodeClick(object sender, RoutedEventArgs e)
    {
        if (SlotFrom(sender) is not { } slot) return;
        // Remove returns false when the slot was not revealed, so one call either hides the code
        // or goes on to reveal it.
        if (!_revealedCodes.Remove(slot.Slot))
        {
            _revealedCodes.Add(slot.Slot);
        }
        // Reveal state is not stored in the roster, so there is no save or widget refresh.
        RebuildSlotCards();
    }

    // companions only
    private void OnCopySlotCodeClick(object sender, RoutedEventArgs e)
    {
        if (SlotFrom(sender) is not { } companion) return;
        Clipboard.SetText(companion.PairingCode);
        // The log line names the companion but never includes the code.
        _hub.Log.Info($"Copied {companion.Name}'s code to the clipboard.");
    }

    /// <summary>
    /// Picks a badge image for the card, or clears the one that is already set.
    /// </summary>
    private void OnSetIconClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: int slot })
        {
            return;
        }
        // The streamer is identified by slot 1 and does not go through SlotFrom.
        var streamer = slot == 1;

        var companion = streamer ? null : SlotFrom(sender);
        if (!streamer && companion == null)
        {
            return;
        }
        var currentPath = streamer ? _hub.Roster.StreamerIconPath : companion!.IconPath;
        var who = streamer ? _hub.Roster.StreamerName : companion!.Name;
        // The button toggles: with an icon already set, a click clears it to an empty string and
        // no dialog is opened.
        if (!string.IsNullOrEmpty(currentPath))
        {
            if (streamer)
                _hub.Roster.StreamerIconPath = "";
            else 
                companion!.IconPath = "";
            _hub.SaveRoster();
            _hub.Widget.Refresh();
            _hub.Log.Info($"{who}'s badge icon cleared.");
            RefreshSlots();
            return;
        }

        // A cancelled dialog returns null and leaves the roster unchanged.
        var path = PickIcon();
        if (path == null)
        {
            return;
        }
        if (streamer)
            _hub.Roster.StreamerIconPath = path;
        else 
            companion!.IconPath = path;
        _hub.SaveRoster();
        _hub.Widget.Refresh();
        RefreshSlots();
    }

    private static string? PickIcon()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a badge image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.svg|All files|*.*",
        };
        // ShowDialog returns a bool?; only true means a file was chosen.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private static T? FindAncestor<T>(DependencyObject child) where T : DependencyObject
    {
        // The search starts at the parent, so the child itself is never returned; null when no
        // ancestor of type T is found.
        for (var parent = VisualTreeHelper.GetParent(child); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is T found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// One wrapped row of tiles under a heading each, in <see cref="SectionOrder"/>. Groups that take
    /// custom effects end on an adder tile; sections without tiles are left out.
    /// </summary>
    private void LoadEffectsTab()
    {
        // Per group: a localized heading, a group icon, and that group's effects in catalog order.
        // A tile's icon comes from the custom definition, else EffectIcons.For, else an "Effect_"
        // resource, else null; a tile is on unless its id is in DisabledEffectIds. A group that
        // takes custom effects always has its adder tile, so it is never dropped as empty.
        var sections = SectionOrder
            .Select(group => new EffectSection(
                Strings.Get($"group.{group}"),
                EffectIcons.Group(group),
                EffectCatalog.All.Where(effect => EffectCatalog.GroupOf(effect) == group)
                    .Select(effect => new EffectTile(
                        effect,
                        effect.Custom is { } custom ? EffectIcons.ForCustom(custom)
                            : EffectIcons.For(effect.Id) ?? TryFindResource("Effect_" + effect.Id) as Geometry,
                        !_hub.Config.DisabledEffectIds.Contains(effect.Id)))
                    .Concat(CustomGroups.Contains(group) ? [EffectTile.Adder(group)] : [])
                    .ToList()))
            .Where(section => section.Tiles.Count > 0)
            .ToList();
        // Headers are keyed by section object, so old entries would never match the new sections;
        // clearing both lets OnSectionHeaderLoaded build markers again for this list.
        _sectionHeaders.Clear();
        _markers.Clear();
        EffectSections.ItemsSource = sections;
    }

    private void OnRewardExpandClick(object sender, RoutedEventArgs e)
    {
        // The current visibility decides the direction; the arrow points at −90 degrees while
        // shown and 90 while hidden.
        var show = RewardGrid.Visibility != Visibility.Visible;
        RewardGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        RewardExpandText.Text = Strings.Get(show ? "rewards.hide" : "rewards.show");
        RewardExpandRotation.Angle = show ? -90 : 90;
    }

    // markers are built once every section's header has loaded, and placed on each load.
    private void OnSectionHeaderLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement header || header.DataContext is not EffectSection section)
        {
            return;
        }
        // Markers are built only once every section in the current list has a header and none
        // exist yet; they are placed on every load, including before all headers have arrived.
        _sectionHeaders[section] = header;
        if (EffectSections.ItemsSource is List<EffectSection> sections
            && sections.All(_sectionHeaders.ContainsKey) && _markers.Count == 0)
        {
            BuildMarkers(sections);
        }
        PlaceMarkers();
    }
}
