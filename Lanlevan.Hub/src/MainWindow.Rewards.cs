/*
 * Binds a widget option to a channel-points reward and steps choice options. A RewardPicker tile
 * shows the bound reward and opens a RewardMenu overlay. That menu loads the channel's rewards
 * through _hub, lists them, previews the chosen one, and swaps its body for a RewardEditor form
 * when a reward is created or edited. Picks travel back through a string callback, and the option
 * sink always receives true as its third argument. RewardMenu keeps shared state (chosen, rewards,
 * loaded, shown) that the list, preview and editor all read and rewrite, and ShowList draws no
 * rows until a LoadAsync has completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub
{
    public partial class MainWindow : Window
    {
        /// <summary>A button that steps an option through its choices on each click.</summary>
        private sealed class CycleButton
        {
            public StyleOption option;
            /// <summary>
            /// Reads the option's stored value on demand, so the index always comes from the live
            /// value rather than a copy kept on the button.
            /// </summary>
            public Func<JsonElement> current;
            public Button button;
            public OptionSink apply;

            /// <summary>
            /// FindIndex gives -1 when the stored string matches no choice, and Math.Max turns that
            /// into 0, so the first choice then counts as current.
            /// </summary>
            internal int CurrentIndex()
            {
                return Math.Max(0, option.Choices.FindIndex(c => c.Value == current().GetString()));
            }

            internal void ShowChoice(int i)
            {
                // With no choices the label is blank; otherwise i must be a valid index into
                // Choices.
                button.Content = option.Choices.Count > 0 ? option.Choices[i].Label.Current : "";
            }

            internal void OnClick(object sender, RoutedEventArgs e)
            {
                // Returning here also keeps the modulo below from dividing by zero.
                if (option.Choices.Count == 0)
                    return;
                // Wraps past the end: with three choices and current index 2, (2 + 1) % 3 gives 0,
                // the first choice.
                int next = (CurrentIndex() + 1) % option.Choices.Count;
                ShowChoice(next);
                // The label changes first, then the chosen Value is serialized to a JsonElement
                // and handed to the sink under the option's key.
                apply(option.Key, JsonSerializer.SerializeToElement(option.Choices[next].Value), true);
            }
        }

        /// <summary>The tile that shows which reward an option is bound to.</summary>
        private sealed class RewardPicker
        {
            public Tile tile;
            public TextBlock name;
            /// <summary>
            /// Id of the bound reward; an empty string means nothing is bound.
            /// </summary>
            public string current;
            public TextBlock cost;
            public MainWindow window;
            public InstalledPack pack;
            public string profile;
            public StyleOption option;
            public OptionSink apply;

            /// <summary>
            /// A null reward means nothing is bound or the bound id was not found; an empty current
            /// id picks the choose text, and any other id picks the missing text.
            /// </summary>
            internal void Show(ChannelReward reward)
            {
                if (reward is null)
                {
                    // A fixed placeholder colour with no image stands in for the reward's own
                    // look.
                    tile.Set("#3A3A3A", null);
                    name.Text = Strings.Get(current.Length == 0 ? "reward.choose" : "reward.missing");
                    cost.Text = "";
                    return;
                }
                tile.Set(reward.Color, reward.Image);
                name.Text = reward.Title;
                // N0 adds group separators and drops decimals for the current culture, so 1500
                // shows as 1,500 in English cultures.
                cost.Text = reward.Cost.ToString("N0");
            }

            /// <summary>
            /// Serves as the FirstOrDefault predicate that matches fetched rewards to the bound id.
            /// </summary>
            internal bool IsCurrent(ChannelReward r)
            {
                return r.Id == current;
            }

            internal void OnPickClick(object sender, RoutedEventArgs e)
            {
                // Passes Choose as the callback, so a pick in the menu writes back through this
                // picker's sink.
                window.OpenRewardMenu(pack, profile, option, current, Choose);
            }

            internal void Choose(string id)
            {
                // An empty id is serialized the same way, and that is how the binding is cleared.
                apply(option.Key, JsonSerializer.SerializeToElement(id), true);
            }
        }

        /// <summary>Fills a reward tile once the channel's rewards have been fetched.</summary>
        private sealed class RewardPickerLoad
        {
            /// <summary>
            /// Reward already shown when the tile was built; when it is set, a failed fetch leaves
            /// the tile's text untouched.
            /// </summary>
            public ChannelReward known;
            public RewardPicker picker;

            /// <summary>
            /// Loaded handler, so async void; every exception is caught inside and none reach the
            /// dispatcher.
            /// </summary>
            internal async void OnLoaded(object sender, RoutedEventArgs e)
            {
                try
                {
                    IReadOnlyList<ChannelReward> rewards = await picker.window._hub.ChannelRewardsAsync(CancellationToken.None);
                    // A bound id that is absent from the list gives Show null, which shows the
                    // missing or choose text.
                    picker.Show(rewards.FirstOrDefault(picker.IsCurrent));
                }
                catch (Exception)
                {
                    // Only writes when nothing was shown before; the message depends on whether
                    // rewards can be used at all.
                    if (known is null)
                        picker.name.Text = Strings.Get(picker.window._hub.CanUseRewards ? "reward.missing" : "reward.notConnected");
                }
            }
        }

        /// <summary>The overlay that lists the channel's rewards and edits one.</summary>
        private sealed class RewardMenu
        {
            public Grid overlay;
            public MainWindow window;
            public Border card;
            public Action editChosenClick;
            public TextBlock status;
            public StackPanel listSpinner;
            public FrameworkElement previewSpinner;
            /// <summary>
            /// Id of the selected reward, empty when none; the list highlight, preview and spinner
            /// logic all compare against it.
            /// </summary>
            public string chosen;
            public List<ChannelReward> rewards;
            public Button refresh;
            public StackPanel body;
            /// <summary>
            /// False until the first LoadAsync ends, whether it succeeds or fails.
            /// </summary>
            public bool loaded;
            public Button none;
            public RewardPreview preview;
            public RewardDraft template;
            /// <summary>
            /// Id last previewed: empty for the template, null while the editor is open; a change
            /// triggers the fade-in.
            /// </summary>
            public string shown;
            public Button editChosen;
            public StackPanel barButtons;
            public Button make;
            public TextBlock heading;
            public TextBlock hint;
            public InstalledPack pack;
            public Action<string> choose;
            public ScrollViewer scroll;
            public StyleOption option;
            public string profile;
            /// <summary>
            /// Read by OnLoaded to decide whether a background load redraws the list.
            /// </summary>
            public bool quietly;

            internal void OnOverlayMouseDown(object sender, MouseButtonEventArgs e)
            {
                // Only clicks on the backdrop itself close the menu; a click inside the card
                // reports an element of the card as its OriginalSource.
                if (ReferenceEquals(e.OriginalSource, overlay))
                    window.CloseRewardMenu();
            }

            internal void OnOverlaySizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Leaves 16 pixels on each side; Math.Max stops an overlay narrower than 32 pixels
                // from giving a negative limit.
                card.MaxWidth = Math.Max(0d, e.NewSize.Width - 32d);
                card.MaxHeight = Math.Max(0d, e.NewSize.Height - 32d);
            }

            internal void OnCloseClick(object sender, RoutedEventArgs e)
            {
                window.CloseRewardMenu();
            }

            internal void OnEditChosenClick(object sender, RoutedEventArgs e)
            {
                editChosenClick();
            }

            /// <summary>
            /// Maps the two known service messages to string keys and otherwise tries the raw
            /// message itself as a key.
            /// </summary>
            internal void ShowError(Exception ex)
            {
                string key;
                switch (ex.Message)
                {
                    case "not-connected":
                        key = "reward.notConnected";
                        break;
                    case "not-widget-reward":
                        key = "reward.err.notWidget";
                        break;
                    default:
                        key = ex.Message;
                        break;
                }
                string text = Strings.Get(key);
                // When Get returns the key unchanged, the lookup counts as failed and the message
                // is wrapped in the generic error text; a message "boom" becomes that format with
                // "boom" inserted.
                status.Text = text != key ? text : string.Format(Strings.Get("reward.err.twitch"), key);
            }

            internal void SetBusy(bool on)
            {
                SetSpinner(listSpinner, on);
                // The preview spinner runs only while busy and a reward is chosen that is not in
                // the current list, so its details are not known yet.
                SetSpinner(previewSpinner, on && chosen.Length > 0 && rewards.All(r => r.Id != chosen));
                refresh.IsEnabled = !on;
            }

            /// <summary>
            /// Returns whether the list changed, so callers can skip a redraw; a quiet load leaves
            /// the body as it is and starts no spinners.
            /// </summary>
            internal async Task<bool> LoadAsync(bool quietly)
            {
                if (!quietly)
                {
                    body.Children.Clear();
                    SetBusy(true);
                }
                try
                {
                    IReadOnlyList<ChannelReward> fetched = await window._hub.ChannelRewardsAsync(CancellationToken.None);
                    // The first load always counts as a change; after that, SequenceEqual compares
                    // the rewards pairwise with their default equality.
                    bool changed = !loaded || !fetched.SequenceEqual(rewards);
                    rewards = fetched.ToList();
                    loaded = true;
                    status.Text = "";
                    return changed;
                }
                catch (Exception)
                {
                    // A quiet refresh that fails after an earlier success keeps the old list and
                    // reports no change; otherwise the list is emptied, an error is shown and true
                    // is returned.
                    if (!quietly || !loaded)
                    {
                        rewards = new List<ChannelReward>();
                        loaded = true;
                        status.Text = Strings.Get(window._hub.CanUseRewards ? "reward.err.list" : "reward.notConnected");
                        return true;
                    }
                    return false;
                }
                finally
                {
                    // Runs on every path, so spinners end hidden and refresh is enabled again even
                    // after a quiet load.
                    SetBusy(false);
                }
            }

            internal void ShowPreview()
            {
                // The none button appears only when something is chosen.
                none.Visibility = chosen.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                ChannelReward picked = rewards.FirstOrDefault(r => r.Id == chosen);
                ShowChosenActions(picked);
                // A chosen id with no data before the first load hides the preview, so the
                // template is never shown in its place.
                if (picked is null && chosen.Length > 0 && !loaded)
                {
                    // Removing any running opacity animation first lets the direct assignment take
                    // effect.
                    preview.Root.BeginAnimation(UIElement.OpacityProperty, null);
                    preview.Root.Opacity = 0d;
                    return;
                }
                string id = picked?.Id ?? "";
                // A chosen id that is still missing after loading falls back to the template, just
                // as when nothing is chosen; only the template gets true as its last argument.
                if (picked is not null)
                    preview.Show(RewardDraft.Of(picked), picked.Image, false);
                else
                    preview.Show(template, null, true);
                // Fades in only when the previewed id changes, so redrawing the same reward does
                // not replay the animation.
                if (shown != id)
                    FadeInUp(preview.Root, TimeSpan.Zero, 10d, 320d);
                shown = id;
            }

            /// <summary>
            /// Editable rewards open the editor, rewards with an Effect get a disabled button whose
            /// tooltip names it, and all others open the rewards dashboard.
            /// </summary>
            internal void ShowChosenActions(ChannelReward picked)
            {
                editChosen.Visibility = picked is null ? Visibility.Collapsed : Visibility.Visible;
                // Enabled state and tooltip are reset first because the same button is reused for
                // every pick.
                editChosen.IsEnabled = true;
                editChosen.ToolTip = null;
                if (picked is null)
                    return;
                if (picked.Editable)
                {
                    editChosen.Content = Strings.Get("reward.edit");
                    editChosenClick = () => ShowEditor(picked);
                    return;
                }
                string effect = picked.Effect;
                if (effect != null)
                {
                    editChosen.Content = Strings.Get("reward.locked");
                    editChosen.ToolTip = string.Format(Strings.Get("reward.lockedTip"), effect);
                    editChosen.IsEnabled = false;
                    return;
                }
                editChosen.Content = Strings.Get("reward.onTwitch");
                editChosen.ToolTip = Strings.Get("reward.onTwitchTip");
                editChosenClick = OpenDashboard;
            }

            internal void OpenDashboard()
            {
                string login = window._hub.BroadcasterLogin;
                // Uses the login-specific page when a login is known, escaping it for the URL
                // path, and the generic page otherwise.
                window.OpenInBrowser(login != null && login.Length > 0
                    ? "https://dashboard.twitch.tv/u/" + Uri.EscapeDataString(login) + "/viewer-rewards/channel-points/rewards"
                    : "https://dashboard.twitch.tv/viewer-rewards/channel-points/rewards");
            }

            /// <summary>
            /// Rebuilds the list view from scratch; a pick redraws with animate false so the rows
            /// do not replay their entrance.
            /// </summary>
            internal void ShowList(bool animate)
            {
                body.Children.Clear();
                barButtons.Visibility = Visibility.Visible;
                make.IsEnabled = window._hub.CanUseRewards;
                heading.Text = Strings.Get("reward.yours");
                hint.Text = Strings.Get("reward.listTitle");
                ShowPreview();
                if (!loaded)
                    return;
                if (rewards.Count == 0)
                {
                    // After the empty message, the loop below adds nothing.
                    TextBlock empty = window.Secondary(Strings.Get(window._hub.CanUseRewards ? "reward.listEmpty" : "reward.notConnected"), 12d);
                    body.Children.Add(empty);
                    if (animate)
                        FadeInUp(empty, TimeSpan.Zero, 10d, 320d);
                }
                int index = 0;
                // Ordering by a bool puts rewards that have a Widget first, since false sorts
                // before true, and keeps the fetched order within each group.
                foreach (ChannelReward reward in rewards.OrderBy(r => r.Widget == null))
                {
                    UIElement row = window.RewardRow(reward, reward.Id == chosen, () =>
                    {
                        // A pick records the id, assigns the reward to this pack through the hub,
                        // swaps in the hub's cached copy of that reward when one exists, reports
                        // the id and redraws without animation.
                        chosen = reward.Id;
                        window._hub.TakeRewardFor(pack.Id, reward.Id);
                        rewards = rewards.Select(r =>
                        {
                            if (r.Id != reward.Id)
                                return r;
                            return window._hub.CachedRewards?.FirstOrDefault(c => c.Id == r.Id) ?? r;
                        }).ToList();
                        choose(reward.Id);
                        ShowList(false);
                    }, reward.Editable ? () => ShowEditor(reward) : null);
                    body.Children.Add(row);
                    if (animate)
                        FadeInUp((FrameworkElement)row, TimeSpan.FromMilliseconds(Math.Min(index * 45, 540)), 10d, 320d);
                    index++;
                }
            }

            /// <summary>
            /// A full, non-quiet load clears the body and shows spinners before the list is redrawn
            /// with animation.
            /// </summary>
            internal async void OnRefreshClick(object sender, RoutedEventArgs e)
            {
                await LoadAsync(false);
                ShowList(true);
            }

            internal void OnMakeClick(object sender, RoutedEventArgs e)
            {
                ShowEditor(null);
            }

            internal void OnNoneClick(object sender, RoutedEventArgs e)
            {
                // Passes an empty id to the choose callback and redraws with nothing highlighted.
                chosen = "";
                choose("");
                ShowList(false);
            }

            /// <summary>
            /// Replaces the list with a form; a null argument starts a new reward from the
            /// template, otherwise the draft is copied from the reward.
            /// </summary>
            internal void ShowEditor(ChannelReward editing)
            {
                var editor = new RewardEditor { menu = this, editing = editing };
                body.Children.Clear();
                scroll.ScrollToTop();
                barButtons.Visibility = Visibility.Collapsed;
                none.Visibility = Visibility.Collapsed;
                heading.Text = editing?.Title ?? Strings.Get("reward.new").TrimStart('+', ' ');
                hint.Text = Strings.Get(editing is null ? "reward.newTitle" : "reward.editTitle");
                editor.draft = editing is null ? template : RewardDraft.Of(editing);
                editor.image = editing?.Image;
                // Runs once before any control exists so the preview and status reflect the
                // starting draft.
                editor.Update(editor.draft);
                // Fades the preview only when shown is not already null, or when it was hidden before
                // the first load; setting it to null afterwards makes the next ShowPreview see a
                // change and fade in.
                if (shown != null || preview.Root.Opacity == 0d)
                    FadeInUp(preview.Root, TimeSpan.Zero, 10d, 320d);
                shown = null;

                // MaxLength stops typing at 45 characters; Problem still validates the draft
                // before saving.
                editor.title = new TextBox { Text = editor.draft.Title, MaxLength = 45, Width = 300d };
                editor.title.TextChanged += editor.OnTitleChanged;
                body.Children.Add(window.FormRow(Strings.Get("reward.f.title"), "", editor.title, null));

                // NumberBox's range arguments limit cost to 1 through 1000000000.
                TextBox cost = window.NumberBox(editor.draft.Cost, 1, HubService.MaxRewardCost, editor.OnCostChanged);
                body.Children.Add(window.FormRow(Strings.Get("reward.f.cost"), "", cost, DockSwitch("cost")));

                // A StyleOption keyed "color" lets the shared colour control be reused here; its
                // changes go to OnColorChanged, not to the option sink.
                UIElement colour = window.ColourControl(new StyleOption { Key = "color" }, editor.draft.Color, editor.OnColorChanged);
                body.Children.Add(window.FormRow(Strings.Get("reward.f.color"), Strings.Get("reward.f.iconHint"), colour, null));

                CheckBox input = window.Switch(editor.draft.Input, editor.OnInputChanged);
                body.Children.Add(window.FormRow(Strings.Get("reward.f.input"), Strings.Get("reward.f.inputHint"), input, null));

                editor.prompt = new TextBox
                {
                    Text = editor.draft.Prompt,
                    MaxLength = 200,
                    Width = 300d,
                    AcceptsReturn = false,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalContentAlignment = VerticalAlignment.Top,
                };
                editor.prompt.TextChanged += editor.OnPromptChanged;
                body.Children.Add(window.FormRow(Strings.Get("reward.f.prompt"), Strings.Get("reward.f.promptHint"), editor.prompt, null));

                // Zero is allowed for these limits, and the hint text labels it as off.
                body.Children.Add(window.FormRow(Strings.Get("reward.f.cooldown"), Strings.Get("reward.f.zeroOff"),
                    window.NumberBox(editor.draft.Cooldown, 0, HubService.MaxRewardCooldown, editor.OnCooldownChanged), DockSwitch("cooldown")));
                body.Children.Add(window.FormRow(Strings.Get("reward.f.maxStream"), Strings.Get("reward.f.zeroOff"),
                    window.NumberBox(editor.draft.MaxPerStream, 0, 1000000, editor.OnMaxPerStreamChanged), DockSwitch("maxPerStream")));
                body.Children.Add(window.FormRow(Strings.Get("reward.f.maxUser"), Strings.Get("reward.f.zeroOff"),
                    window.NumberBox(editor.draft.MaxPerUser, 0, 1000000, editor.OnMaxPerUserChanged), DockSwitch("maxPerUser")));
                body.Children.Add(window.FormRow(Strings.Get("reward.f.skipQueue"), Strings.Get("reward.f.skipQueueHint"),
                    window.Switch(editor.draft.SkipQueue, editor.OnSkipQueueChanged), null));
                body.Children.Add(window.FormRow(Strings.Get("reward.f.enabled"), "",
                    window.Switch(editor.draft.Enabled, editor.OnEnabledChanged), DockSwitch("enabled")));

                var buttons = new WrapPanel { Margin = new Thickness(0d, 6d, 0d, 4d) };
                editor.save = new Button
                {
                    Style = (Style)window.FindResource("BtnAccent"),
                    Content = Strings.Get(editing is null ? "reward.create" : "reward.save"),
                    Margin = new Thickness(0d, 0d, 8d, 0d),
                };
                editor.save.Click += editor.OnSaveClick;
                buttons.Children.Add(editor.save);

                var back = new Button
                {
                    Style = (Style)window.FindResource("Btn"),
                    Content = Strings.Get("reward.back"),
                    Margin = new Thickness(0d, 0d, 8d, 0d),
                };
                back.Click += OnBackClick;
                buttons.Children.Add(back);

                // Delete is offered only for an existing reward, and it starts unarmed.
                if (editing is not null)
                {
                    var deletion = new RewardDeletion { editor = editor };
                    deletion.delete = new Button
                    {
                        Style = (Style)window.FindResource("BtnDanger"),
                        Content = Strings.Get("reward.delete"),
                    };
                    deletion.armed = false;
                    deletion.delete.Click += deletion.OnDeleteClick;
                    buttons.Children.Add(deletion.delete);
                }
                body.Children.Add(buttons);

                // Form rows stagger by 30 ms each, capped at 300 ms from the eleventh child on.
                for (int k = 0; k < body.Children.Count; k++)
                    FadeInUp((FrameworkElement)body.Children[k], TimeSpan.FromMilliseconds(Math.Min(k * 30, 300)), 10d, 320d);
                editor.title.Focus();
            }

            internal UIElement DockSwitch(string field)
            {
                // Keys containing '[' get no dock switch, and FormRow is given null instead.
                if (option.Key.Contains('['))
                    return null;
                var on = new CheckBox
                {
                    Style = (Style)window.FindResource("SwitchBox"),
                    Content = new TextBlock
                    {
                        Text = Strings.Get("reward.f.onDock"),
                        FontSize = 12d,
                        Foreground = (Brush)window.FindResource("TextSecondary"),
                    },
                    IsChecked = window._hub.Packs.IsRewardFieldOnDock(pack, profile, option.Key, field),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Each toggle stores the field's dock flag for this pack, profile and option key,
                // then publishes the packs straight away.
                on.Click += (_, _) =>
                {
                    window._hub.Packs.SetRewardFieldOnDock(pack, profile, option.Key, field, on.IsChecked.GetValueOrDefault());
                    window._hub.PublishPacks();
                };
                return on;
            }

            internal void OnBackClick(object sender, RoutedEventArgs e)
            {
                status.Text = "";
                ShowList(true);
            }

            /// <summary>
            /// Continuation for a load started elsewhere; it does nothing once another overlay is
            /// open or the editor has hidden barButtons.
            /// </summary>
            internal void OnLoaded(Task<bool> t)
            {
                if (!ReferenceEquals(window._rewardMenu, overlay) || barButtons.Visibility != Visibility.Visible)
                    return;
                if (!quietly)
                {
                    ShowList(true);
                    return;
                }
                // The quiet path redraws, without animation, only when the fetched list changed;
                // LoadAsync catches its own errors, so Result does not throw here.
                if (t.Result)
                    ShowList(false);
            }
        }

        /// <summary>The form state while a reward is being created or edited.</summary>
        private sealed class RewardEditor
        {
            /// <summary>
            /// Record value replaced by a with-expression on every change, so each handler builds a
            /// fresh draft.
            /// </summary>
            public RewardDraft draft;
            public string image;
            public TextBox title;
            public TextBox prompt;
            public Button save;
            public ChannelReward editing;
            public RewardMenu menu;

            /// <summary>
            /// Every field handler ends here: swap the draft, refresh the preview, then show the
            /// draft's problem key as text or clear the status.
            /// </summary>
            internal void Update(RewardDraft next)
            {
                draft = next;
                menu.preview.Show(draft, image, false);
                string problem = draft.Problem();
                menu.status.Text = problem != null ? Strings.Get(problem) : "";
            }

            internal void OnTitleChanged(object sender, TextChangedEventArgs e)
            {
                Update(draft with { Title = title.Text });
            }

            internal void OnCostChanged(int n)
            {
                Update(draft with { Cost = n });
            }

            internal void OnColorChanged(string key, JsonElement value, bool commit)
            {
                // A value whose GetString returns null keeps the previous colour.
                Update(draft with { Color = value.GetString() ?? draft.Color });
            }

            internal void OnInputChanged(bool on)
            {
                Update(draft with { Input = on });
            }

            internal void OnPromptChanged(object sender, TextChangedEventArgs e)
            {
                Update(draft with { Prompt = prompt.Text });
            }

            internal void OnCooldownChanged(int n)
            {
                Update(draft with { Cooldown = n });
            }

            internal void OnMaxPerStreamChanged(int n)
            {
                Update(draft with { MaxPerStream = n });
            }

            internal void OnMaxPerUserChanged(int n)
            {
                Update(draft with { MaxPerUser = n });
            }

            internal void OnSkipQueueChanged(bool on)
            {
                Update(draft with { SkipQueue = on });
            }

            internal void OnEnabledChanged(bool on)
            {
                Update(draft with { Enabled = on });
            }

            internal async void OnSaveClick(object sender, RoutedEventArgs e)
            {
                // Checks again so an invalid draft never reaches the hub, even if the status has
                // been overwritten since the last edit.
                string problem = draft.Problem();
                if (problem != null)
                {
                    menu.status.Text = Strings.Get(problem);
                    return;
                }
                // Save stays disabled on success because the form is replaced by the list.
                save.IsEnabled = false;
                menu.status.Text = Strings.Get("reward.saving");
                try
                {
                    // The id is null when creating and the edited reward's id when editing.
                    ChannelReward saved = await menu.window._hub.SaveWidgetRewardAsync(menu.pack.Id, editing?.Id, draft, CancellationToken.None);
                    // The saved reward becomes the chosen one before the reload, so the redrawn
                    // list highlights it.
                    menu.chosen = saved.Id;
                    menu.choose(saved.Id);
                    await menu.LoadAsync(false);
                    menu.ShowList(true);
                    // Set after the reload because a successful LoadAsync clears the status text.
                    menu.status.Text = Strings.Get(editing is null ? "reward.created" : "reward.saved");
                }
                catch (Exception ex)
                {
                    // A failure keeps the form open, shows the mapped error and re-enables save
                    // for another try.
                    menu.ShowError(ex);
                    save.IsEnabled = true;
                }
            }
        }
    }
}
