/*
 * Runs the donations page. Hub events are moved onto the UI thread, where they call
 * RefreshDonations to redraw the status line, squad chip, copy button, paid queue and recent tips.
 * The prices grid is filled only when it is expanded, and it is filled again when the effects or
 * the default cooldown change while it is visible. The price, cooldown and default-cooldown boxes
 * parse their text and send real changes to the hub. Each box then shows what is stored, and
 * _loadingDonations stops the default-cooldown handler from running while the page sets that box
 * itself.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Targeting;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// Keeps the donations page current from the hub's events.
    private void WireDonationsSection()
    {
        // They come from the delivery thread: the page may only be touched on the UI one.
        _hub.DonationsChanged += () => Dispatcher.BeginInvoke(RefreshDonations);
        _hub.Targets.Changed += () => Dispatcher.BeginInvoke(RefreshDonations);
        _hub.TriggersArmedChanged += _ => Dispatcher.BeginInvoke(RefreshDonations);
        // The prices grid lists the effects too: a change to them refreshes it.
        _hub.CustomEffectsChanged += () => Dispatcher.BeginInvoke(() =>
        {
            // A hidden grid is not rebuilt here because expanding it always fills it fresh.
            if (DonationGrid.Visibility == Visibility.Visible) FillDonationGrid();
            RefreshDonations();
        });
    }

    private void LoadDonationsSection()
    {
        // While set, _loadingDonations makes OnDonationRulesChanged return at once, so filling the
        // box does not count as a user edit. The finally block always clears it.
        _loadingDonations = true;
        try
        {
            DonationCooldownBox.Text = _hub.Config.DefaultDonationCooldown.ToString();
        }
        finally { _loadingDonations = false; }

        RefreshDonations();
    }

    private void RefreshDonations()
    {
        // The prices show the money they are paid in: euros or tokens.
        Resources["DonationPriceIcon"] = FindResource(
            _hub.DonationsTokensOnly ? "IconToken" : "IconEuro");
        // The sold count picks the state line and also fills its {0}.
        var sold = _hub.DonationEffectsSold;
        var live = _hub.TriggersArmed && _hub.Config.Triggers.Donations;
        // The arms are checked in order. For example, state "ok" with 3 sold but the donations
        // trigger off gives "paused", while "ok" with 0 sold gives "nothing" whatever the trigger.
        // Any other state shows "nothing" when none are sold and "connecting" otherwise.
        var (line, color) = _hub.DonationsState switch
        {
            "noaccount" => ("donations.state.noaccount", DonationOff),
            "off" => ("donations.state.off", DonationOff),
            "ok" when sold == 0 => ("donations.state.nothing", DonationOff),
            "ok" when !live => ("donations.state.paused", DonationWait),
            "ok" => ("donations.state.selling", DonationOk),
            _ when sold == 0 => ("donations.state.nothing", DonationOff),
            _ => ("donations.state.connecting", DonationWait),
        };
        DonationStateDot.Fill = color;
        DonationStateText.Text = string.Format(Strings.Get(line), sold);

        var squad = _hub.SquadOnline;
        // The chip is hidden at zero, but its text is still updated.
        DonationSquadChip.Visibility = squad > 0 ? Visibility.Visible : Visibility.Collapsed;
        DonationSquadText.Text = string.Format(Strings.Get("donations.squadOnline"), squad);

        // Without a page URL the copy button is disabled and its tooltip is null.
        DonationCopyButton.IsEnabled = _hub.DonationPageUrl is not null;
        DonationCopyButton.ToolTip = _hub.DonationPageUrl;

        // Each queue row keeps the tip's Id next to its text, for example "Effect A, Effect B on
        // Name  ·  donor, display". Here an effect entry's name comes from its DisplayName.
        var paid = _hub.PaidQueue.Select(t =>
            new { t.Id, Text = $"{string.Join(", ", t.Effects.Select(e => Bought(e.Item1.DisplayName, e.Item2)))}  ·  {t.DonorText}, {t.Display}" }).ToList();
        DonationQueueList.ItemsSource = paid;
        DonationQueueEmpty.Visibility = paid.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Recent tips store the effect name itself. A tip with no effects shows the
        // "donations.noEffects" text instead.
        var recent = _hub.RecentTips.Select(t =>
            new { t.Id,
                Text = t.DonorText + ", " + t.Display + "  ·  " + (t.Effects.Count == 0
                    ? Strings.Get("donations.noEffects")
                    : string.Join(", ", t.Effects.Select(e => Bought(e.Item1, e.Item2)))) }).ToList();
        DonationRecentList.ItemsSource = recent;
        DonationRecentEmpty.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Effects aimed at Everyone show the bare name. Any other target adds the roster name through
    /// the "donations.on" format.
    /// </summary>
    private string Bought(string effect, TargetSlot target) =>
        target == TargetSlot.Everyone ? effect : string.Format(Strings.Get("donations.on"), effect, _hub.Roster.NameFor(target));


    private void OnDonationOpenPageClick(object sender, RoutedEventArgs e)
    {
        // Shell execute opens the URL with the system's default handler. When no page URL exists,
        // DonationSettingsPage is opened instead. A failure is logged as a warning and not thrown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_hub.DonationPageUrl ?? DonationSettingsPage) { UseShellExecute = true }); }
        catch (Exception ex) { _hub.Log.Warn("Donations: the page did not open (" + ex.Message + ")."); }
    }

    private void OnDonationCopyLinkClick(object sender, RoutedEventArgs e)
    {
        // Without a link nothing is copied. A clipboard failure is logged, not thrown.
        if (_hub.DonationPageUrl is not { } link) return;
        try { Clipboard.SetText(link); _hub.Log.Info(Strings.Get("donations.copied")); }
        catch (Exception ex) { _hub.Log.Warn("Donations: the link was not copied (" + ex.Message + ")."); }
    }

    private void OnDonationTestClick(object sender, RoutedEventArgs e) => _hub.SendTestDonation();

    private void OnDonationRulesKeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies the value at once, the same as leaving the box.
        if (e.Key == Key.Enter) OnDonationRulesChanged(sender, e);
    }

    /// The default cooldown in seconds, kept between 0 and 3600.
    private void OnDonationRulesChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingDonations) return;
        var defaultCooldown = ParseOr(DonationCooldownBox, _hub.Config.DefaultDonationCooldown, 0, HubService.MaxDonationCooldown);
        // The box is rewritten with the parsed value, so it always shows what is applied.
        DonationCooldownBox.Text = defaultCooldown.ToString();
        // An unchanged value skips the save and the grid refresh.
        if (defaultCooldown == _hub.Config.DefaultDonationCooldown) return;
        _hub.Config.DefaultDonationCooldown = defaultCooldown;
        _hub.SaveConfig();
        if (DonationGrid.Visibility == Visibility.Visible) FillDonationGrid();
    }
    /// Runs a paid tip's effects now.
    private void OnDonationRunNowClick(object sender, RoutedEventArgs e)
    { if ((sender as FrameworkElement)?.Tag is string id) _hub.RunPaidNow(id); }

    private void OnDonationSkipClick(object sender, RoutedEventArgs e)
    { if ((sender as FrameworkElement)?.Tag is string id) _hub.SkipPaid(id); }

    /// Plays a tip's alert again.
    private void OnDonationReplayClick(object sender, RoutedEventArgs e)
    { if ((sender as FrameworkElement)?.Tag is string id) _hub.ReplayDonationAlert(id); }


    /// Shows or hides the prices grid, filling it as it opens.
    private void OnDonationExpandClick(object sender, RoutedEventArgs e)
    {
        // expanded is the new state, and the grid is filled before it is shown.
        var expanded = DonationGrid.Visibility != Visibility.Visible;
        if (expanded) FillDonationGrid();
        DonationGrid.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        DonationExpandText.Text = Strings.Get(expanded ? "donations.hidePrices" : "donations.showPrices");
        DonationExpandRotation.Angle = expanded ? -90 : 90;
    }

    /// Fills the prices grid: every effect, its price, its cooldown and the streamer-only
    /// switch, or the reason a priced effect is not sold.
    private void FillDonationGrid()
    {
        var config = _hub.Config;
        DonationGrid.ItemsSource = EffectCatalog.All.Select(effect =>
        {
            // An effect counts as sold only with a stored price above 0. A price of 0 or no price
            // gives empty price text and no reason.
            var sold = config.EffectDonationPrices.TryGetValue(effect.Id, out var price) && price > 0;
            // Only the first matching reason is shown. For example, a priced effect that is both
            // disabled and excluded shows only the disabled reason.
            var reason = !sold ? null
                : config.DisabledEffectIds.Contains(effect.Id) ? Strings.Get("donations.notSold.disabled")
                : config.ExcludedFromDonations.Contains(effect.Id) ? Strings.Get("donations.notSold.excluded")
                : effect.InjectsInput && !config.AllowInputInjection ? Strings.Get("donations.notSold.input")
                : (string?)null;
            // Prices use "0.##" in the current culture, so 3 shows "3" and 2.5 shows "2.5" or
            // "2,5". An empty cooldown means the effect has no cooldown of its own. The fourth
            // value is 0 for streamer-only effects and 1 for the rest.
            return new DonationRow(effect,
                sold ? price.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : "",
                config.EffectDonationCooldowns.TryGetValue(effect.Id, out var cooldown) ? cooldown.ToString() : "",
                config.DonationStreamerOnly.Contains(effect.Id) ? 0 : 1, reason);
        }).ToList();
    }

    /// Enter in a price or cooldown box is the same as leaving it.
    private void OnDonationCellKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box) return;
        // The price box is told apart by its binding path PriceText. Every other box is handled as
        // a cooldown box.
        if (box.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path.Path == nameof(DonationRow.PriceText))
            OnDonationPriceCommitted(box, e);
        else OnDonationCooldownCommitted(box, e);
    }

    /// An empty box takes the effect off sale; a box that does not read as a number
    /// keeps the old price. The box then shows what was stored.
    private void OnDonationPriceCommitted(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { DataContext: DonationRow row } box) return;

        // The text is cleaned before parsing: the euro sign is dropped and commas become dots. For
        // example, "€ 2,50" becomes "2.50", which parses as 2.50 in the invariant culture.
        var text = box.Text.Trim().Replace('€', ' ').Trim().Replace(',', '.');
        var stored = _hub.Config;
        var current = stored.EffectDonationPrices.TryGetValue(row.Effect.Id, out var was) ? (decimal?)was : null;
        decimal? price = text.Length == 0 ? null
            : decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed
            : current;
        // Text that does not parse gives back current, so the hub is not called.
        if (price != current)
        {
            _hub.SetDonationPrice(row.Effect, price);
        }
        // What is stored after the change.
        row.PriceText = stored.EffectDonationPrices.TryGetValue(row.Effect.Id, out var now)
            ? now.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : "";
        // SetCurrentValue changes the shown text but keeps the box's binding.
        box.SetCurrentValue(TextBox.TextProperty, row.PriceText);
        // A price change can change the sold count, so the state line is redrawn.
        RefreshDonations();
    }

    private void OnDonationCooldownCommitted(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { DataContext: DonationRow row } box) return;
        var text = box.Text.Trim();
        var current = _hub.Config.EffectDonationCooldowns.TryGetValue(row.Effect.Id, out var was) ? (int?)was : null;
        // The number is clamped to 0 to 3600, so "5000" becomes 3600. An empty box passes null,
        // and text that does not parse keeps the current value.
        int? cooldown = text.Length == 0 ? null
            : int.TryParse(text, out var parsed) ? Math.Clamp(parsed, 0, HubService.MaxDonationCooldown) : current;
        if (cooldown != current) _hub.SetDonationCooldown(row.Effect, cooldown);
        // The box shows the computed cooldown, not one read back from the config.
        row.CooldownText = cooldown?.ToString() ?? "";
        box.SetCurrentValue(TextBox.TextProperty, row.CooldownText);
    }

}
