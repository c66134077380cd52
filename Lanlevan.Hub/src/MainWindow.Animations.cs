/*
 * Runs the main window's tab-change animations, links Twitch when the website asks, builds the
 * voice picker, and drives the Widgets menu that shows one pack's styles with copyable URL and
 * sizes. AnimateIn picks a transition from the TabAnimation setting and pauses both preview holds
 * for its length. Cascade uses Sections to find the page's blocks, and FadeOutOver lays a still of
 * the old tab over the new one. The menu methods share _menuOpen, _menuKind, _menuPack and
 * _packPreviewHiddenForMenu: OpenStyleMenu sets them before RefreshWidgetMenu reads them, and
 * CloseWidgetMenu undoes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;
using Lanlevan.Core.Accounts;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;

namespace Lanlevan.Hub
{
    public partial class MainWindow : Window
    {
        void AnimateIn(FrameworkElement shown, int direction, BitmapSource before)
        {
            string mode = TabAnimation;
            CubicEase ease = new CubicEase
            {
                EasingMode = EasingMode.EaseOut
            };
            // Passing null removes any running opacity animation, and the transform is reset, so
            // leftovers from an interrupted transition don't carry over into this one.
            shown.BeginAnimation(UIElement.OpacityProperty, null);
            shown.RenderTransform = Transform.Identity;
            // With "none" the reset above is all that happens, so the tab appears at once.
            if (mode == "none")
            {
                return;
            }
            if (mode == "cascade")
            {
                // The cascade computes its own end time, and the previews are held for that
                // instead of a fixed length.
                HoldPreviews(Cascade(shown, ease));
                return;
            }
            // Lengths: fade 170 ms, fadeUp 240 ms, crossfade 230 ms; slide, zoom and any unknown
            // name get 220 ms.
            TimeSpan length;
            switch (mode)
            {
                case "fade":
                    length = TimeSpan.FromMilliseconds(170);
                    break;
                case "fadeUp":
                    length = TimeSpan.FromMilliseconds(240);
                    break;
                case "crossfade":
                    length = TimeSpan.FromMilliseconds(230);
                    break;
                default:
                    length = TimeSpan.FromMilliseconds(220);
                    break;
            }
            HoldPreviews(length);
            // Every mode here fades in from 0 to 1. FillBehavior.Stop makes opacity fall back to
            // the element's own value when the fade ends instead of staying pinned by the
            // animation.
            shown.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, length)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            });
            // After the fade, motion is added by mode: fadeUp rises 12 px, slide moves sideways,
            // zoom grows from 0.975, and crossfade overlays the old still. Plain "fade" and
            // unknown names get opacity only.
            if (!(mode == "fadeUp"))
            {
                if (!(mode == "slide"))
                {
                    if (!(mode == "zoom"))
                    {
                        if (mode == "crossfade")
                        {
                            // Without a captured still, a crossfade is just a fade-in.
                            if (before != null)
                            {
                                FadeOutOver(shown, before, length);
                            }
                        }
                    }
                    else
                    {
                        ScaleTransform scaleTransform = new ScaleTransform();
                        // Scaling about the centre makes the zoom grow evenly outward rather than
                        // from the top-left corner.
                        shown.RenderTransformOrigin = new Point(0.5, 0.5);
                        shown.RenderTransform = scaleTransform;
                        DependencyProperty[] properties = new DependencyProperty[2]
                        {
                            ScaleTransform.ScaleXProperty,
                            ScaleTransform.ScaleYProperty
                        };
                        // Both axes get the same animation, so the element keeps its proportions
                        // while it grows.
                        for (int d = 0; d < properties.Length; d++)
                        {
                            DependencyProperty property = properties[d];
                            scaleTransform.BeginAnimation(property, new DoubleAnimation(0.975, 1.0, length)
                            {
                                EasingFunction = ease,
                                FillBehavior = FillBehavior.Stop
                            });
                        }
                    }
                    return;
                }
                // The offset is 28 px times direction. For example, direction -1 starts the tab at
                // -28 and slides it to 0.
                Move(shown, new TranslateTransform(), TranslateTransform.XProperty, 28 * direction, length, ease);
            }
            else
            {
                Move(shown, new TranslateTransform(), TranslateTransform.YProperty, 12.0, length, ease);
            }
        }
        /// <summary>
        /// Installs the given transform on the element, then animates one of its properties from
        /// start to 0 with the shared length and ease.
        /// </summary>
        static void Move(FrameworkElement shown, Transform transform, DependencyProperty property, double start, TimeSpan time, IEasingFunction ease)
        {
            shown.RenderTransform = transform;
            DoubleAnimation doubleAnimation = new DoubleAnimation(start, 0.0, time)
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };
            doubleAnimation.Completed += (_, _) =>
            {
                // The transform is cleared only if the element still holds this one, so a newer
                // transition that has already installed its own transform is not undone.
                if (shown.RenderTransform == transform)
                {
                    shown.RenderTransform = Transform.Identity;
                }
            };
            transform.BeginAnimation(property, doubleAnimation);
        }
        void HoldPreviews(TimeSpan time)
        {
            // A 40 ms margin keeps the previews held until just after the animation has finished.
            TimeSpan held = time + TimeSpan.FromMilliseconds(40);
            PackPreviewHold.Hold("transition", held);
            ScPreviewHold.Hold("transition", held);
        }
        /// <summary>
        /// Fades and lifts each section of the new tab in turn, and returns the moment the last one
        /// finishes.
        /// </summary>
        static TimeSpan Cascade(FrameworkElement shown, IEasingFunction ease)
        {
            MainWindow.CascadeTo cascadeTo = new MainWindow.CascadeTo
            {
                ease = ease
            };
            // Layout is forced first because Sections filters on ActualHeight, which a freshly
            // shown tab may not have measured yet.
            shown.UpdateLayout();
            List<FrameworkElement> list = Sections(shown);
            if (list.Count == 0)
            {
                // If no sections are found, the whole element cascades as a single part.
                list = new List<FrameworkElement> { shown };
            }
            cascadeTo.each = TimeSpan.FromMilliseconds(260);
            // Each part runs 260 ms and starts one step after the previous one: 70 ms apart, or 55
            // ms when there are more than 8 parts. Delay is step × min(i, 10), so parts from the
            // eleventh on start together. Example: 5 parts give delays 0, 70, 140, 210 and 280 ms,
            // so end = 540 ms. 12 parts end at 550 + 260 = 810 ms.
            TimeSpan step = TimeSpan.FromMilliseconds((list.Count > 8) ? 55 : 70);
            TimeSpan end = TimeSpan.Zero;
            for (int i = 0; i < list.Count; i++)
            {
                MainWindow.Part part = new MainWindow.Part
                {
                    element = list[i],
                    delay = TimeSpan.FromTicks(step.Ticks * Math.Min(i, 10))
                };
                // Delays never decrease, so the end set by the last part is the latest.
                end = part.delay + cascadeTo.each;
                part.element.BeginAnimation(UIElement.OpacityProperty, part.Animate(0.0, 1.0, ref cascadeTo));
                // A part that already has a frozen transform, or a non-translate one, keeps it and
                // only fades. Otherwise its transform is replaced with a fresh TranslateTransform.
                if (part.element.RenderTransform != null && part.element.RenderTransform != Transform.Identity)
                {
                    Transform renderTransform = part.element.RenderTransform;
                    if (!(renderTransform is TranslateTransform) || renderTransform.IsFrozen)
                    {
                        continue;
                    }
                }
                MainWindow.Rise rise = new MainWindow.Rise
                {
                    part = part,
                    shift = new TranslateTransform()
                };
                rise.part.element.RenderTransform = rise.shift;
                // The part rises from 16 px below its place to 0, on the same delay and timing as
                // its fade.
                DoubleAnimationUsingKeyFrames doubleAnimationUsingKeyFrames = rise.part.Animate(16.0, 0.0, ref cascadeTo);
                doubleAnimationUsingKeyFrames.Completed += rise.Cleared;
                rise.shift.BeginAnimation(TranslateTransform.YProperty, doubleAnimationUsingKeyFrames);
            }
            return end;
        }
        /// <summary>
        /// Walks down the visual tree from root, for at most 14 levels, to the first Panel with
        /// more than one visible, non-zero-height child, and returns those children as the
        /// sections.
        /// </summary>
        static List<FrameworkElement> Sections(DependencyObject root)
        {
            DependencyObject at = root;
            for (int depth = 0; depth < 14; depth++)
            {
                List<FrameworkElement> list = new List<FrameworkElement>();
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(at); i++)
                {
                    if (VisualTreeHelper.GetChild(at, i) is FrameworkElement frameworkElement
                        && frameworkElement.Visibility == Visibility.Visible
                        && frameworkElement.ActualHeight > 0.0)
                    {
                        list.Add(frameworkElement);
                    }
                }
                // A level with no visible children ends the search with an empty list, and the
                // caller then animates the whole element.
                if (list.Count == 0)
                {
                    return new List<FrameworkElement>();
                }
                if (list.Count > 1 && at is Panel)
                {
                    return list;
                }
                // With one child the walk goes into it. With several children under a non-Panel,
                // it goes into the largest by area (width × height).
                at = (list.Count == 1) ? list[0] : list.OrderByDescending(c => c.ActualWidth * c.ActualHeight).First();
            }
            // An empty list here means no such level was found within 14 levels.
            return new List<FrameworkElement>();
        }
        // A crossfade over the tab that just left: a still of it fades out on
        // the adorner layer, and the adorner goes once the animation ends.
        static void FadeOutOver(FrameworkElement shown, BitmapSource before, TimeSpan time)
        {
            // If there is no adorner layer to draw on, the crossfade is skipped and the new tab
            // still fades in.
            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(shown);
            if (adornerLayer == null)
            {
                return;
            }
            MainWindow.PictureAdorner pictureAdorner = new MainWindow.PictureAdorner(shown, before)
            {
                IsHitTestVisible = false
            };
            adornerLayer.Add(pictureAdorner);
            DoubleAnimation animation = new DoubleAnimation(1.0, 0.0, time);
            CubicEase cubicEase = new CubicEase();
            // EaseIn keeps the old image fairly solid at first and lets it drop away late, against
            // the EaseOut fade-in of the new tab.
            cubicEase.EasingMode = EasingMode.EaseIn;
            animation.EasingFunction = cubicEase;
            animation.Completed += delegate(object _, EventArgs _)
            {
                adornerLayer.Remove(pictureAdorner);
            };
            pictureAdorner.BeginAnimation(UIElement.OpacityProperty, animation);
        }
        async Task LinkTwitchFromSiteAsync(int? account)
        {
            // A request is ignored while another one is being handled, since this method awaits,
            // and while the Twitch button is disabled.
            if (_twitchFromSite || !TwitchButton.IsEnabled)
            {
                return;
            }
            // The finally block clears the flag on every return path, including the early ones.
            _twitchFromSite = true;
            try
            {
                string twitchAccount = _hub.TwitchAccount;
                // If a Twitch account is already linked, its name is shown and nothing more is
                // done.
                if (twitchAccount != null)
                {
                    Alert.Show(this, Strings.Get("app.title"), string.Format(Strings.Get("twitchLink.already"), twitchAccount), AlertKind.Info);
                    return;
                }
                if (!_hub.Account.IsLinked)
                {
                    // Declining the prompt ends the request without linking anything.
                    if (!Alert.Ask(this, Strings.Get("app.title"), Strings.Get("twitchLink.needAccount"), Strings.Get("account.link"), Strings.Get("account.cancel"), AlertKind.Question))
                    {
                        return;
                    }
                    // If an account link is already running (_accountLinkCts is set), the request
                    // stops instead of starting a second one. Otherwise it stops when
                    // LinkAccountAsync returns false.
                    bool stop = !(_accountLinkCts == null);
                    if (!stop)
                    {
                        stop = !(await LinkAccountAsync());
                    }
                    if (stop)
                    {
                        return;
                    }
                }
                // An account id from the site must match this PC's linked account. When Info is
                // null, the check is skipped.
                if (account.HasValue)
                {
                    int wanted = account.GetValueOrDefault();
                    SiteAccountInfo siteAccountInfo = _hub.Account.Info;
                    if (siteAccountInfo != null && siteAccountInfo.Id != wanted)
                    {
                        _hub.Log.Warn("lanlevan.gg asked to link Twitch for another account (" + wanted + "); this PC is linked to " + siteAccountInfo.Id + ". Not signed in.");
                        Alert.Show(this, Strings.Get("app.title"), string.Format(Strings.Get("twitchLink.otherAccount"), siteAccountInfo.Name), AlertKind.Warning);
                        return;
                    }
                }
                _hub.Log.Info("lanlevan.gg asked to link Twitch - signing in there.");
                // The call is not awaited, so the finally below clears the flag as soon as control
                // comes back here.
                ConnectTwitchAsync(false);
            }
            finally
            {
                _twitchFromSite = false;
            }
        }
        // The Voice control: a picker of this PC's voices plus links to get
        // more (Windows, Edge, RHVoice) and to refresh the list.
        UIElement VoiceControl(StyleOption option, string current, MainWindow.OptionSink apply)
        {
            // Builds an underlined link whose colour comes from the "Text" resource by reference,
            // so it follows theme changes.
            Hyperlink Link(string text, Action click)
            {
                Hyperlink hyperlink = new Hyperlink(new Run(text))
                {
                    TextDecorations = TextDecorations.Underline
                };
                hyperlink.SetResourceReference(TextElement.ForegroundProperty, "Text");
                hyperlink.Click += delegate(object _, RoutedEventArgs _)
                {
                    click();
                };
                return hyperlink;
            }
            // Voices holds what the link handlers need: window, option, current value, sink and,
            // below, the panel itself.
            MainWindow.Voices voices = new MainWindow.Voices
            {
                window = this,
                current = current,
                option = option,
                apply = apply
            };
            voices.panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left
            };
            voices.panel.Children.Add(VoicePicker(voices.option, voices.current, voices.apply));
            // The hint wraps at 300 px, the same width VoicePicker gives the dropdown.
            TextBlock textBlock = new TextBlock
            {
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0),
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300.0
            };
            textBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            textBlock.Inlines.Add(new Run(Strings.Get("voice.more") + " "));
            textBlock.Inlines.Add(Link(Strings.Get("voice.more.windows"), voices.OpenWindows));
            textBlock.Inlines.Add(new Run(" · "));
            textBlock.Inlines.Add(Link(Strings.Get("voice.more.edge"), voices.OpenEdge));
            textBlock.Inlines.Add(new Run(" · "));
            textBlock.Inlines.Add(Link(Strings.Get("voice.more.rhvoice"), voices.OpenRhVoice));
            textBlock.Inlines.Add(new Run(" · "));
            textBlock.Inlines.Add(Link(Strings.Get("voice.more.refresh"), voices.Refresh));
            voices.panel.Children.Add(textBlock);
            return voices.panel;
        }
        // The voice choice: "Automatic" first, then the installed voices,
        // then - if the saved one is no longer here - that id itself, so the
        // control shows it is missing.
        FrameworkElement VoicePicker(StyleOption option, string current, MainWindow.OptionSink apply)
        {
            // The empty value stands for automatic choice.
            List<StyleChoice> list = new List<StyleChoice>
            {
                Choice("", Strings.Get("voice.auto"))
            };
            // Installed voices are sorted by language, then name, and labelled "Name · Language".
            foreach (PageSpeech.Voice item in from v in PageSpeech.List()
                                              orderby v.Language, v.Name
                                              select v)
            {
                list.Add(Choice(item.Id, item.Name + " · " + item.Language));
            }
            // Only a non-empty saved id is checked, and current must not be null here. An empty
            // one is Automatic, which is already first.
            if (current.Length > 0 && list.All(c => c.Value != current))
            {
                list.Add(Choice(current, Strings.Get("voice.missing")));
            }
            // box is declared before the callback so the lambda can reach the finished control.
            FrameworkElement box = null;
            // The list is wrapped in a new dropdown option with the voice option's key, so changes
            // are reported under the voice key.
            box = (FrameworkElement)DropdownControl(new StyleOption
            {
                Key = option.Key,
                Type = "dropdown",
                Choices = list
            }, current, delegate (string key, JsonElement value, bool save)
            {
                // Tag is updated to the newly picked id before apply runs, so it always holds the
                // shown voice. A non-string value leaves Tag unchanged.
                if (box != null && value.ValueKind == JsonValueKind.String)
                {
                    box.Tag = value.GetString();
                }
                apply(key, value, save);
            });
            // Labels go only into the "English" entry of the label's values.
            StyleChoice Choice(string value, string label) => new StyleChoice
            {
                Value = value,
                Label = { Values = { ["English"] = label } }
            };
            box.Width = 300.0;
            box.Tag = current;
            return box;
        }
        // The overlay profile of the pack whose styles the menu shows, or null.
        string MenuProfile
        {
            get
            {
                InstalledPack pack = _menuPack;
                if (pack == null)
                {
                    return null;
                }
                return OpenProfileOf(pack);
            }
        }
        // The Widgets menu opened onto this pack's styles: the URL, OBS and size
        // areas are hidden, only the styles show, and the pack's preview is
        // hidden while the menu is open.
        void OpenStyleMenu(InstalledPack pack, WidgetKind kind)
        {
            // The state is set first because RefreshWidgetMenu returns early unless _menuOpen is
            // set, and only rebuilds sizes and tiles when _menuKind has a value.
            _menuKind = kind;
            _menuOpen = true;
            _menuPack = pack;
            WmIcon.Data = (Geometry)FindResource("IconEffects");
            WmTitle.Text = pack.Manifest.Name.Current;
            WmDescription.Text = Strings.Get("packs.stylesHint");
            WmUrlLabel.Visibility = WmUrlRow.Visibility = WmUrlHint.Visibility = Visibility.Collapsed;
            WmObsPanel.Visibility = WmSizePanel.Visibility = Visibility.Collapsed;
            WmStylesPanel.Visibility = Visibility.Visible;
            // Status texts left over from an earlier opening are cleared.
            WmObsStatus.Text = "";
            WmStylesStatus.Text = "";
            RefreshWidgetMenu();
            WidgetMenu.Visibility = Visibility.Visible;
            // The flag records whether this call hid the preview, so CloseWidgetMenu only restores
            // what was hidden here. Hidden, unlike Collapsed, keeps the preview's layout space.
            _packPreviewHiddenForMenu = PackPreview.Visibility == Visibility.Visible;
            if (_packPreviewHiddenForMenu)
            {
                PackPreview.Visibility = Visibility.Hidden;
            }
        }
        // The dock URL box and the open menu follow the hub's current URLs.
        void RefreshWidgetControls()
        {
            DockUrlBox.Text = _hub.Widget.DockUrl;
            RefreshWidgetMenu();
        }
        void OnDockUrlCopyClick(object sender, RoutedEventArgs e)
        {
            // Copies whatever the box currently shows, which RefreshWidgetControls sets from the
            // hub's dock URL.
            Clipboard.SetText(DockUrlBox.Text);
            _hub.Log.Info("Dock URL copied - add it in OBS under Docks, Custom Browser Docks.");
        }
        void RefreshWidgetMenu()
        {
            // Nothing is refreshed while the menu is closed.
            if (!_menuOpen)
            {
                return;
            }
            // With a kind, the URL is that widget's. Without one, the dock URL is shown.
            WmUrl.Text = _menuKind is WidgetKind kind ? _hub.Widget.UrlFor(kind) : _hub.Widget.DockUrl;
            if (_menuKind.HasValue)
            {
                RefreshWidgetSize();
                RebuildStyleTiles();
            }
        }
        (int, int) CurrentWidgetSize()
        {
            InstalledPack pack = _menuPack;
            if (pack == null)
            {
                // Without a menu pack the size is 420 × 560, as (width, height). The copy handlers
                // read Item1 as width and Item2 as height.
                return (420, 560);
            }
            return PackSizeOf(pack);
        }
        void RefreshWidgetSize()
        {
            if (!_menuKind.HasValue)
            {
                return;
            }
            // The size text is formatted first, then FitPreview runs.
            WmSize.Text = WidgetSizes.Format(CurrentWidgetSize());
            FitPreview();
        }
        void OpenStyleLink(string widget, string styleId)
        {
            // Unknown widget names are ignored.
            WidgetKind? parsed = WidgetKinds.Parse(widget);
            if (!parsed.HasValue)
            {
                return;
            }
            WidgetKind kind = parsed.GetValueOrDefault();
            if (StyleConfig.Visibility == Visibility.Visible)
            {
                CloseStyleConfig();
            }
            // Tag filters are cleared and the wanted pack id is set before switching to tab 3 and
            // rebuilding the list, so the list shows this pack.
            _packTags.Clear();
            _packWanted = kind.Id;
            Tabs.SelectedIndex = 3;
            RebuildPackList(false);
            InstalledPack pack = _hub.Packs.Find(kind.Id);
            // If the pack is missing or has no styles, the tab switch still stands but no menu
            // opens.
            if (pack == null || pack.Manifest == null || !pack.Manifest.Styled)
            {
                return;
            }
            // _styleWanted stays set until CloseWidgetMenu clears it.
            _styleWanted = styleId;
            OpenStyleMenu(pack, kind);
            // A style not known locally starts one search for its kind, unless that kind is
            // already in _searchedKinds.
            if (_hub.Styles.Find(kind, styleId) == null && !_searchedKinds.Contains(kind))
            {
                OnSearchStylesClick(this, new RoutedEventArgs());
            }
        }
        void CloseWidgetMenu()
        {
            // Closing drops the wanted style and any tile's pending confirmation.
            _styleWanted = null;
            foreach (StyleTile tile in _tiles.OfType<StyleTile>())
            {
                tile.Confirming = false;
            }
            if (StyleConfig.Visibility == Visibility.Visible)
            {
                CloseStyleConfig();
            }
            _menuOpen = false;
            WidgetMenu.Visibility = Visibility.Collapsed;
            InstalledPack menuPack = _menuPack;
            if (menuPack != null)
            {
                _menuPack = null;
                // The preview is restored only if this menu hid it and it is still Hidden, so a
                // visibility set elsewhere in the meantime is kept.
                if (_packPreviewHiddenForMenu && PackPreview.Visibility == Visibility.Hidden)
                {
                    PackPreview.Visibility = Visibility.Visible;
                }
                _packPreviewHiddenForMenu = false;
                InstalledPack chosenPack = ChosenPack;
                // If the menu's pack is still the chosen one, ShowPack shows it again.
                if (chosenPack != null && chosenPack.Id == menuPack.Id)
                {
                    ShowPack(chosenPack.Id);
                }
            }
        }
        void OnWidgetMenuCloseClick(object sender, RoutedEventArgs e)
        {
            CloseWidgetMenu();
        }
        void OnWidgetMenuBackdropClick(object sender, MouseButtonEventArgs e)
        {
            // Only a click on the backdrop element itself closes the menu, not one that bubbles up
            // from the menu content.
            if (e.OriginalSource == WidgetMenu)
            {
                CloseWidgetMenu();
            }
        }
        void OnWidgetUrlCopyClick(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(WmUrl.Text);
            // The log hint follows the copied URL: dock URLs go under Docks, widget URLs into a
            // browser source.
            _hub.Log.Info((_menuKind == null) ? "Dock URL copied - add it in OBS under Docks, Custom Browser Docks." : $"{_menuKind} widget URL copied - paste it into an OBS browser source.");
        }
        void OnWidgetWidthCopyClick(object sender, RoutedEventArgs e)
        {
            // The width copied is Item1 of the current size, so 420 when no pack is open.
            CopyNumber(CurrentWidgetSize().Item1, $"{_menuKind} widget width");
        }
        void OnWidgetHeightCopyClick(object sender, RoutedEventArgs e)
        {
            CopyNumber(CurrentWidgetSize().Item2, $"{_menuKind} widget height");
        }
    }
}
