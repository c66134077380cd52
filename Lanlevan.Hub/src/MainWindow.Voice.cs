/*
 * Runs the settings window's Voice tab and its general toggles. WireVoice hooks up the sliders,
 * the key buttons, the Twitch web state, the tab's height fitting and the hub's voice and clip
 * events, and it queues every hub event onto the window's dispatcher. RefreshVoiceState chooses
 * between the download panel and the heard list, depending on whether the model for the configured
 * engine and shown language is installed. The language, engine, delete and download handlers all
 * clear the heard lines before calling it. Most handlers write to _hub.Config, save it, and then
 * apply the change through the hub. The _binding field is shared by the key buttons' click
 * handlers, their PreviewKeyDown filter and the hotkey capture callback.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Configuration;
using System.Windows.Automation;
using System.Windows.Documents;
using Lanlevan.Hub.Platforms;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Voice;
using Lanlevan.Hub.Widget;
using Microsoft.Win32;

namespace Lanlevan.Hub;

public partial class MainWindow: Window
{
    /// <summary>Wires the Voice tab: the clip and edit length sliders, the voice key buttons, the
    /// Twitch website connection, the tab's height and the hub's voice and clip events.</summary>
    private void WireVoice()
    {
        // Round and Format are handed to the slider. Format truncates with an int cast, so 12.9 is
        // labelled 12 plus the seconds unit.
        ClipLengthSlider.Round = Math.Round;
        ClipLengthSlider.Format = seconds => ((int)seconds) + Strings.Get("unit.s");
        // The label follows the value live. The config is written only on Committed, so dragging
        // never saves.
        ClipLengthSlider.ValueChanged += (_, _) => ClipLengthText.Text = ((int)ClipLengthSlider.Value) + Strings.Get("unit.s");
        ClipLengthSlider.Committed += (_, _) =>
        {
            // The saved length is clamped to 5–60 seconds whatever the slider reports, so 72 would
            // be saved as 60.
            _hub.Config.Voice.ClipSeconds = Math.Clamp(ClipLengthSlider.Value, 5, 60);
            _hub.SaveConfig();
        };
        // An out-of-range stored value is shown at the nearest bound but is not written back until
        // the next commit.
        ClipLengthSlider.Value = Math.Clamp(_hub.Config.Voice.ClipSeconds, 5, 60);
        ClipLengthText.Text = ((int)ClipLengthSlider.Value) + Strings.Get("unit.s");
        // The flag is up only while the index is set from config, marking that selection change as
        // a load rather than a choice. Index 1 stands for exact clips, 0 for the other method.
        _loadingClipMethod = true;
        ClipMethodBox.SelectedIndex = _hub.Config.Voice.ExactClips ? 1 : 0;
        _loadingClipMethod = false;

        foreach (Button keyButton in new[] { ClipHotkeyButton, MarkerHotkeyButton, FastEditHotkeyButton })
        {
            // While this button is waiting for a chord, its key presses are marked handled, so
            // Space or Enter cannot click the button that is capturing them. Each lambda keeps its
            // own keyButton.
            keyButton.PreviewKeyDown += (_, e) => e.Handled = _binding == keyButton;
        }

        EditTimeSlider.Round = Math.Round;
        EditTimeSlider.Format = seconds => ((int)seconds) + Strings.Get("unit.s");
        EditTimeSlider.ValueChanged += (_, _) => EditTimeText.Text = ((int)EditTimeSlider.Value) + Strings.Get("unit.s");
        EditTimeSlider.Committed += (_, _) =>
        {
            // The edit time is kept between 3 and 30 seconds, both on save and on load
            // below.
            _hub.Config.Voice.EditSeconds = Math.Clamp(EditTimeSlider.Value, 3, 30);
            _hub.SaveConfig();
        };
        EditTimeSlider.Value = Math.Clamp(_hub.Config.Voice.EditSeconds, 3, 30);
        EditTimeText.Text = ((int)EditTimeSlider.Value) + Strings.Get("unit.s");

        // Twitch's website connection: the window signs in, the button signs out.
        _hub.Moments.Web.Changed += ShowTwitchWeb;
        // Draws the current sign-in state at once. The check is queued on the dispatcher, so it
        // runs after wiring returns.
        ShowTwitchWeb();
        Dispatcher.BeginInvoke(async () => await _hub.Moments.Web.CheckAsync());

        // Any change to the scroller's size refits the grid to the new viewport.
        VoiceScroller.SizeChanged += (_, _) => FitVoiceTab();
        // Only the scroller's own viewport height changes settle the height. ExtentHeight is left
        // out: it changes with the filling list, which would raise the height it is measured by.
        VoiceScroller.ScrollChanged += (_, e) =>
        {
            // ScrollChanged is a routed event, so it also arrives from scroll viewers inside the
            // tab. Only VoiceScroller's own event with a real viewport change counts.
            if (Equals(e.OriginalSource, VoiceScroller) && e.ViewportHeightChange != 0) FitVoiceTab();
        };

        // The tab's height is driven explicitly, not by its layout: the height is measured (the
        // top, the smallest size the heard list is useful at, the log) and then set.
        VoiceTop.SizeChanged += (_, _) => FitVoiceTab();
        VoiceClips.SizeChanged += (_, _) => FitVoiceTab();

        // The hub's events are queued onto the window's dispatcher, so UI elements are touched on
        // their own thread whichever thread raises them.
        _hub.Voice.Heard += line => Dispatcher.BeginInvoke(() => OnHeard(line));
        _hub.Voice.StateChanged += (_, reason) => Dispatcher.BeginInvoke(() =>
        {
            RefreshVoiceState();
            // A reason overrides the waiting text that RefreshVoiceState has just set. Reversing
            // the two calls would hide the reason.
            if (reason != null) HeardEmpty.Text = string.Format(Strings.Get("voice.stopped"), reason);
        });
        _hub.Clips.StatusChanged += status => Dispatcher.BeginInvoke(() => ShowClipStatus(status));
    }

    /// <summary>Puts the Voice tab into its place: the download panel while a model is missing,
    /// the heard list once one is installed.</summary>
    private void RefreshVoiceState()
    {
        SpeechModel model = CurrentSpeechModel;
        bool installed = model.IsInstalled;
        bool listening = _hub.IsListening;

        // The text key is chosen in order: the Tone model, then the Vosk engine, then the default.
        // The size is in whole megabytes and at least 1, so 400,000 bytes shows as 1 and
        // 1,850,000,000 shows as 1850.
        ModelsDescription.Text = string.Format(Strings.Get(model == SpeechModels.Tone ? "voice.models.descTone" : _hub.Config.Voice.Engine == SpeechEngine.Vosk ? "voice.models.descVosk" : "voice.models.desc"),
            Math.Max(1, model.BytesToDownload / 1_000_000));
        ModelsPanel.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
        DeleteModelButton.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        HeardScroller.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        // The empty hint shows only with a model installed, no kept lines and no partial text.
        HeardEmpty.Visibility = installed && _heard.Count == 0 && String.IsNullOrEmpty(HeardPartial.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        HeardEmpty.Text = Strings.Get(listening ? "voice.waiting" : "voice.notListening");
        // The warning appears whenever the hub reports it cannot clip.
        ScopeWarning.Visibility = _hub.CanClip ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Sizes the Voice tab's grid: the top, plus the smallest size the heard list is useful at,
    /// plus the log below, and never less than the scroller's viewport. Settles when the height does.
    /// </summary>
    private void FitVoiceTab()
    {
        // Sums each part with its margins. The heard list counts at HeardMinHeight rather than its
        // actual height, so a long list cannot push the grid taller.
        double wanted = VoiceTop.ActualHeight + VoiceTop.Margin.Top + VoiceTop.Margin.Bottom
            + HeardMinHeight + HeardBox.Margin.Top + HeardBox.Margin.Bottom
            + VoiceClips.ActualHeight + VoiceClips.Margin.Top + VoiceClips.Margin.Bottom;
        // The grid is never shorter than the viewport, so the tab always fills the scroller.
        double height = Math.Max(VoiceScroller.ViewportHeight, wanted);

        // NaN is the unset height on the first pass. Only differences beyond half a pixel are
        // applied, so a resize caused by this set that lands within that band settles instead of
        // looping back here.
        if (Double.IsNaN(VoiceGrid.Height) || Math.Abs(VoiceGrid.Height - height) > 0.5) VoiceGrid.Height = height;
    }

    /// <summary>Shows a heard line: as the partial text while it is still being recognised, and
    /// in the list once it is final. Only final lines are kept.</summary>
    private void OnHeard(HeardLine line)
    {
        // A partial line replaces the previous partial text and is never kept.
        if (!line.IsFinal)
        {
            HeardPartial.Text = line.Text;
        }
        else
        {
            // A final line always clears the partial text. A blank final is dropped but still
            // hides the hint and scrolls.
            HeardPartial.Text = "";
            if (!string.IsNullOrWhiteSpace(line.Text))
            {
                _heard.Add(line);
                while (_heard.Count > HeardLineLimit) _heard.RemoveAt(0);
            }
        }

        // Any heard line hides the empty hint, even a partial or a blank one.
        HeardEmpty.Visibility = Visibility.Collapsed;
        HeardScroller.ScrollToEnd();
    }

    /// <summary>Shows a clip's outcome, with the link, or the reason there is no clip.</summary>
    private void ShowClipStatus(ClipStatus status)
    {
        // The status is rebuilt each time, so only the latest outcome shows.
        ClipStatusText.Inlines.Clear();
        ClipStatusText.Inlines.Add(new Run(status.Text));

        // Without a URL the text alone is the whole status.
        if (status.Url == null) return;

        // The URL must be absolute, since new Uri(string) throws on a relative one.
        Hyperlink link = new(new Run(status.Url)) { NavigateUri = new Uri(status.Url), Foreground = (Brush)FindResource("Text"), Cursor = Cursors.Hand };
        link.RequestNavigate += (_, args) =>
        {
            // UseShellExecute is needed for a URL to open in the default browser, because .NET
            // defaults it to false.
            Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marks the navigation handled, so nothing else acts on the click.
            args.Handled = true;
        };
        ClipStatusText.Inlines.Add(new Run(" "));
        ClipStatusText.Inlines.Add(link);
    }

    /// <summary>
    /// Splits <paramref name="text"/> into runs, with Twitch's platform mark, sized to the text,
    /// wherever <c>{twitch}</c> stood.
    /// </summary>
    private static IEnumerable<Inline> WithTwitchMark(string text, double size)
    {
        // Each split point gets one mark. "Clip{twitch}now" gives two parts with a mark between
        // them, and "{twitch}x" gives an empty first part, so the mark leads and no empty run is
        // made.
        string[] parts = text.Split("{twitch}");

        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0)
            {
                // For size 20 the mark is 19 units, and a bottom margin of −3 drops it onto the
                // text's line.
                var mark = PlatformButton.Mark("twitch", size * 0.95);
                mark.Margin = new Thickness(0, 0, 0, -size * 0.15);
                yield return new InlineUIContainer(mark) { BaselineAlignment = BaselineAlignment.Center };
            }
            if (parts[i].Length > 0) yield return new Run(parts[i]);
        }
    }

    // The phrase chips rebuild on every change and the empty box stays at the end; Enter or leaving
    // the box adds the phrase, a chip closes its own one. Nothing happens per keystroke.

    private void BuildPhraseChips()
    {
        // Both panels are rebuilt from the config lists, so chips always match what is saved.
        BuildPhraseChips(PhraseChips, _hub.Config.Voice.ClipPhrases);
        BuildPhraseChips(MarkerPhraseChips, _hub.Config.Voice.MarkerPhrases);
    }

    private void BuildPhraseChips(WrapPanel into, List<string> phrases)
    {
        // The panel is cleared first, so every rebuild starts empty.
        into.Children.Clear();

        foreach (string phrase in phrases)
        {
            Button remove = new() { Content = "✕", FontSize = 10, Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(6, 0, -4, 0), Foreground = (Brush)FindResource("TextSecondary"),
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Strings.Get("voice.phrases.remove"), Template = BareButton() };
            // Each close button captures its own phrase and list. List.Remove takes the first
            // equal entry, so with duplicates one chip's close removes one copy.
            remove.Click += (_, _) => ChangePhrases(() => phrases.Remove(phrase));

            StackPanel chip = new() { Orientation = Orientation.Horizontal };
            TextBlock text = new() { Text = phrase, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };

            chip.Children.Add(text);
            chip.Children.Add(remove);
            into.Children.Add(new Border { Background = (Brush)FindResource("Bg"), CornerRadius = Palette.Corner(14),
                Padding = new Thickness(12, 5, 8, 6), Margin = new Thickness(0, 0, 8, 8), Child = chip });
        }

        // The empty box at the end, with its hint in the tag.
        TextBox box = new() { Style = (Style)FindResource("NameBox"), Tag = Strings.Get("voice.phrases.add"),
            Width = 200, Margin = new Thickness(0, 0, 0, 8), VerticalAlignment = VerticalAlignment.Center };
        // Enter adds the trimmed text, and blank text adds nothing. The rebuild that follows
        // replaces this box with a new empty one.
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;

            string typed = box.Text.Trim();
            box.Text = "";
            if (typed.Length > 0) ChangePhrases(() => phrases.Add(typed));
        };
        box.LostFocus += (_, _) =>
        {
            string typed = box.Text.Trim();
            if (typed.Length > 0) ChangePhrases(() => phrases.Add(typed));
        };
        into.Children.Add(box);
    }

    /// <summary>
    /// The order is: change the list, save, start applying the voice settings, then rebuild the
    /// chips. The apply task isn't awaited, so the rebuild doesn't wait for it.
    /// </summary>
    private void ChangePhrases(Action change)
    {
        change();
        _hub.SaveConfig();
        _hub.ApplyVoiceAsync();
        BuildPhraseChips();
    }

    /// <summary>A chip's close box: a transparent border around its content, no button chrome.</summary>
    private static System.Windows.Controls.ControlTemplate BareButton()
    {
        // A transparent background, unlike none, still takes mouse hits, so the whole padded area
        // clicks. The padding is bound to the button's own Padding.
        FrameworkElementFactory root = new(typeof(Border));
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        return new System.Windows.Controls.ControlTemplate(typeof(Button)) { VisualTree = root };
    }

    private void OnListenClick(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, and == true treats null as off.
        _hub.Config.VoiceCommandsEnabled = ListenBox.IsChecked == true;
        _hub.SaveConfig();
        _hub.ApplyVoiceAsync();
    }

    /// <summary>Switching the language picks the best engine for it and clears what was heard, so
    /// the list restarts on the engine for the new language.</summary>
    private void OnShownLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // _loadingVoice is set while the boxes are filled by code, and the pattern match skips a
        // null selection.
        if (_loadingVoice || ShownLanguageBox.SelectedItem is not LanguageOption language) return;

        _hub.Config.Voice.ShownLanguage = language.Language;
        // The engine is reset to the best one for the new language. FillEngineBox then lists that
        // language's engines and selects it without re-entering OnSpeechEngineChanged.
        _hub.Config.Voice.Engine = SpeechModels.BestFor(language.Language);
        _hub.SaveConfig();
        FillEngineBox();
        ModelsStatus.Text = "";
        // Lines heard in the old language are cleared before the refresh, so the empty hint can
        // show again.
        _heard.Clear();
        HeardPartial.Text = "";
        RefreshVoiceState();
        _hub.ApplyVoiceAsync();
    }

    private void ShowTwitchWeb()
    {
        // The label and the button text follow the same flag: signed in offers sign-out, signed
        // out offers sign-in.
        bool signedIn = _hub.Moments.Web.SignedIn;
        TwitchWebText.Text = Strings.Get(signedIn ? "voice.twitchWeb.on" : "voice.twitchWeb.off");
        TwitchWebButton.Content = Strings.Get(signedIn ? "voice.twitchWeb.signOut" : "voice.twitchWeb.signIn");
    }

    private async void OnTwitchWebClick(object sender, RoutedEventArgs e)
    {
        // The button toggles. The sign-in window is given this window, and the new state is drawn
        // by ShowTwitchWeb through Web.Changed.
        if (_hub.Moments.Web.SignedIn) await _hub.Moments.Web.SignOutAsync();
        else await _hub.Moments.Web.ShowSignInAsync(this);
    }

    /// <summary>The Clips tab's toggles: one save.</summary>
    private void OnClipSettingsChanged(object sender, RoutedEventArgs e)
    {
        // A load from config must not write the boxes back.
        if (_loadingVoice) return;

        VoiceSettings voice = _hub.Config.Voice;
        voice.ClipsToChat = ClipsToChatBox.IsChecked == true;
        voice.WebhookEnabled = WebhookBox.IsChecked == true;
        voice.WebhookUrl = WebhookUrlBox.Text.Trim();
        // The URL box is enabled only while the webhook is on, but its text is saved either way.
        WebhookUrlBox.IsEnabled = voice.WebhookEnabled;
        _hub.SaveConfig();
    }

    /// <summary>Shows every voice key's bind, or none where one is unset.</summary>
    private void ShowClipHotkey()
    {
        // All three buttons get ShowClipHotkey as their restore action, which redraws every key,
        // not just one.
        ShowVoiceKey(ClipHotkeyButton, _hub.Config.Voice.ClipHotkey, ShowClipHotkey);
        ShowVoiceKey(MarkerHotkeyButton, _hub.Config.Voice.MarkerHotkey, ShowClipHotkey);
        ShowVoiceKey(FastEditHotkeyButton, _hub.Config.Voice.FastEditHotkey, ShowClipHotkey);
    }

    private void ShowVoiceKey(Button button, string chord, Action restore)
    {
        // An empty chord shows the "none" text in the footnote colour.
        button.Content = chord.Length > 0 ? chord : Strings.Get("bind.none");
        button.Foreground = (Brush)FindResource(chord.Length > 0 ? "Text" : "TextFootnote");
        // The Tag holds the restore action that BindVoiceKey calls when another button takes over.
        button.Tag = restore;
    }

    private void OnClipHotkeyClick(object sender, RoutedEventArgs e)
        => BindVoiceKey(ClipHotkeyButton, chord => _hub.Config.Voice.ClipHotkey = chord);

    private void OnMarkerHotkeyClick(object sender, RoutedEventArgs e)
        => BindVoiceKey(MarkerHotkeyButton, chord => _hub.Config.Voice.MarkerHotkey = chord);

    private void OnFastEditHotkeyClick(object sender, RoutedEventArgs e)
        => BindVoiceKey(FastEditHotkeyButton, chord => _hub.Config.Voice.FastEditHotkey = chord);

    /// <summary>Takes the next key chord as one voice key's bind, a clear as none, and applies it.
    /// A key that was already waiting is cancelled and shown as it was.</summary>
    private void BindVoiceKey(Button button, Action<string> save)
    {
        // A second click on the waiting button does nothing.
        if (_binding == button) return;

        // Only one capture runs at a time, so a pending one is cancelled before the next starts.
        if (_binding != null) _hub.Hotkeys.CancelCapture();

        Button previous = _binding;
        _binding = button;
        // _binding is set before the restore, and the waiting text is set after it, because the
        // restore redraws all three buttons, the new one included.
        if (previous?.Tag is Action restore) restore();
        button.Content = Strings.Get("bind.waiting");
        button.Foreground = (Brush)FindResource("Text");

        _hub.Hotkeys.Capture((chord, clear) =>
        {
            // A callback from a capture that another button has since replaced is ignored.
            if (_binding != button) return;
            _binding = null;

            // A chord saves its text, and a clear saves the empty string. With neither, nothing is
            // saved, but the buttons are still redrawn.
            if (chord != null || clear)
            {
                save(chord?.ToString() ?? "");
                _hub.SaveConfig();
                _hub.ApplyBindings();
            }
            ShowClipHotkey();
        });
    }

    /// <summary>The speech model: the chosen engine's model for the shown language.</summary>
    private SpeechModel CurrentSpeechModel => SpeechModels.For(_hub.Config.Voice.Engine, _hub.Config.Voice.ShownLanguage);

    /// <summary>Switching the engine picks that engine's model and clears what was heard: another
    /// engine's words aren't this one's to keep.</summary>
    private void OnSpeechEngineChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by FillEngineBox are ignored through _loadingVoice.
        if (_loadingVoice || SpeechEngineBox.SelectedItem is not EngineOption option) return;

        _hub.Config.Voice.Engine = option.Engine;
        _hub.SaveConfig();
        // The old engine's lines are cleared before the refresh.
        _heard.Clear();
        HeardPartial.Text = "";
        ModelsStatus.Text = "";
        RefreshVoiceState();
        _hub.ApplyVoiceAsync();
    }

    /// <summary>Lists the engines that understand the shown language, keeping the selection when
    /// the chosen one still does. Tone is shown as T-one, the others by their own names.</summary>
    private void FillEngineBox()
    {
        VoiceSettings voice = _hub.Config.Voice;
        List<EngineOption> options = SpeechModels.EnginesFor(voice.ShownLanguage)
            .Select(engine => new EngineOption(engine, engine == SpeechEngine.Tone ? "T-one" : engine.ToString())).ToList();

        // If the chosen engine isn't offered for the language, the first one is chosen and saved.
        // This and First below expect at least one engine.
        if (options.All(o => o.Engine != voice.Engine))
        {
            voice.Engine = options[0].Engine;
            _hub.SaveConfig();
        }

        // The flag's old value is kept, so a call made during a load leaves it raised afterwards.
        bool wasLoading = _loadingVoice;
        _loadingVoice = true;
        try
        {
            // Setting ItemsSource and SelectedItem raises SelectionChanged, which the raised flag
            // keeps out of OnSpeechEngineChanged.
            SpeechEngineBox.ItemsSource = options;
            SpeechEngineBox.SelectedItem = options.First(o => o.Engine == voice.Engine);
        }
        finally
        {
            _loadingVoice = wasLoading;
        }
    }

    /// <summary>Removes the current speech model through the hub and puts the download panel
    /// back.</summary>
    private async void OnDeleteModelClick(object sender, RoutedEventArgs e)
    {
        // The button stays off until the delete ends, so it can't run twice.
        DeleteModelButton.IsEnabled = false;
        try
        {
            await _hub.DeleteModelAsync(CurrentSpeechModel);
        }
        catch (Exception error)
        {
            _hub.Log.Error("Could not delete the speech model", error);
            ModelsStatus.Text = string.Format(Strings.Get("voice.models.deleteFailed"), error.Message);
        }
        finally
        {
            // These steps run even if the delete fails, so the tab always shows the model's actual
            // state.
            DeleteModelButton.IsEnabled = true;
            _heard.Clear();
            HeardPartial.Text = "";
            RefreshVoiceState();
        }
    }

    /// <summary>
    /// Downloads the current speech model, with its progress on the bar, then turns listening on:
    /// the model was wanted, so it is used right away.
    /// </summary>
    private async void OnDownloadModelsClick(object sender, RoutedEventArgs e)
    {
        ModelsButton.IsEnabled = false;
        ModelsBar.Visibility = Visibility.Visible;
        ModelsStatus.Text = string.Format(Strings.Get("voice.models.downloading"), 0);

        // Progress created on the UI thread runs this callback there. A fraction of 0.42 on a
        // 300-wide bar sets the fill to 126 and the text to 42.
        Progress<double> progress = new(fraction =>
        {
            ModelsFill.Width = ModelsBar.ActualWidth * fraction;
            ModelsStatus.Text = string.Format(Strings.Get("voice.models.downloading"), (int)(fraction * 100));
        });

        try
        {
            SpeechModel model = CurrentSpeechModel;
            // CancellationToken.None means a started download cannot be cancelled from here.
            await SpeechModels.DownloadAsync(model, progress, CancellationToken.None);
            _hub.Log.Info($"Speech model {model.Name} downloaded.");

            // Listening is turned on in config and in the box. Setting IsChecked from code raises
            // no Click, so OnListenClick does not run again.
            _hub.Config.VoiceCommandsEnabled = true;
            _hub.SaveConfig();
            ListenBox.IsChecked = true;
            await _hub.ApplyVoiceAsync();
        }
        catch (Exception error)
        {
            _hub.Log.Error("Could not download the speech models", error);
            ModelsStatus.Text = string.Format(Strings.Get("voice.models.failed"), error.Message);
        }
        finally
        {
            // Whatever the outcome, the button comes back, the bar hides and the panel is redrawn.
            ModelsButton.IsEnabled = true;
            ModelsBar.Visibility = Visibility.Collapsed;
            RefreshVoiceState();
        }
    }

    /// <summary>The effect panel's start toggle: whether the effects start with the app.</summary>
    private void OnStartArmedClick(object sender, RoutedEventArgs e)
    {
        // A nullable IsChecked of null is saved as off.
        _hub.Config.EffectsStartWithApp = StartArmedBox.IsChecked == true;
        _hub.SaveConfig();
    }

    private void OnCloseToTrayClick(object sender, RoutedEventArgs e)
    {
        _hub.Config.CloseToTray = CloseToTrayBox.IsChecked == true;
        _hub.SaveConfig();
    }

    private void OnKeepDockReadyClick(object sender, RoutedEventArgs e)
    {
        _hub.Config.KeepDockReady = KeepDockReadyBox.IsChecked == true;
        _hub.SaveConfig();
        // The dock arrangement follows the new setting right away.
        DockKeeper.Arrange(_hub.Config.KeepDockReady, _hub.Log);
    }

    /// <summary>The preview's backdrop, in the host window's own colour so the thumbnail blends.</summary>
    private static System.Drawing.Color PreviewBackground()
    {
        Color color = Palette.ColorOf("PreviewBg");
        // Copies the palette colour channel by channel, alpha included, into the System.Drawing
        // type.
        return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// The hint under the toggle, with whether the switch covers Lanlevan's end: it does while the
    /// helper is connected or the hub runs elevated.
    /// </summary>
    private void RefreshRunAsAdminHint()
    {
        // Either a connected helper or an elevated hub counts as covered.
        bool coversLanlevan = _hub.Helper.IsConnected || Elevation.IsElevated();
        RunAsAdminHint.Text = Strings.Get("settings.runAsAdminHint") + " "
            + Strings.Get(coversLanlevan ? "settings.runAsAdmin.on" : "settings.runAsAdmin.off");
    }

    /// <summary>
    /// Applies the run-as-administrator toggle through the hub; afterwards the toggle shows the
    /// setting as it ended up.
    /// </summary>
    private async void OnRunAsAdminClick(object sender, RoutedEventArgs e)
    {
        // The toggle is off while the hub applies the change, so it can't be clicked twice.
        RunAsAdminBox.IsEnabled = false;
        try
        {
            await _hub.SetAdminGamesAsync(RunAsAdminBox.IsChecked == true);
        }
        finally
        {
            // The box is re-read from config, so a failed or refused change shows the setting as
            // stored.
            RunAsAdminBox.IsChecked = _hub.Config.RunAsAdministrator;
            RunAsAdminBox.IsEnabled = true;
            RefreshRunAsAdminHint();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The null check covers a window where the panic hotkey was never set.
        _panicHotkey?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>Closing hides the window to the tray when that is set; otherwise the app quits.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // With tray closing on, the close is cancelled and the window only hides. _quitting makes
        // every close during quitting pass straight through.
        if (!_quitting && _hub.Config.CloseToTray)
        {
            e.Cancel = true;
            Hide();
        }
        else if (!_quitting)
        {
            _quitting = true;
            // The window closes now, and Quit runs afterwards on the dispatcher.
            Dispatcher.BeginInvoke(() => ((App)Application.Current).Quit());
        }

        base.OnClosing(e);
    }
}
