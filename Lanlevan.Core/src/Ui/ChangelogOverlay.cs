/*
 * "What's new" once per version: after an update the first start of the new build shows the
 * release's notes on a card, and remembers per app (by manifest name) the version it has shown
 * them for, in changelog-seen.json in the data folder. A first install shows nothing and only
 * remembers. "--changelog <file>" (or "--changelog=<file>") previews a manifest's changelog from
 * a file instead, every start, without remembering anything.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Updates;

namespace Lanlevan.Core.Ui;

public static class ChangelogOverlay
{
    private const string Flag = "--changelog";
    private const string RunningVersion = "1.8.0";

    private static string SeenFile => Path.Combine(LanlevanPaths.DataDirectory, "changelog-seen.json");

    /// <summary>The file named by "--changelog", or null when the flag is not there.</summary>
    public static string? PreviewArgument(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(Flag, StringComparison.OrdinalIgnoreCase))
                return i + 1 < args.Length ? args[i + 1] : null;
            if (args[i].StartsWith(Flag + "=", StringComparison.OrdinalIgnoreCase))
                return args[i][(Flag.Length + 1)..];
        }
        return null;
    }

    /// <summary>
    /// Shows the notes of the running version once, over <paramref name="owner"/> when it is on
    /// screen; a <paramref name="preview"/> file is shown every time instead.
    /// </summary>
    public static void ShowIfDue(string manifestName, UpdateManifest? manifest, bool firstRun, string? preview, AppLog log, Window? owner)
    {
        ManifestChangelog? changelog;
        if (preview is not null)
        {
            try { changelog = ChangelogFile.Read(preview); }
            catch (Exception e) { log.Warn($"Could not read the changelog {preview}: {e.Message}"); return; }
        }
        else
        {
            // Only the notes of the build that is running: an update not taken yet is not news.
            if (manifest is null || manifest.Version != RunningVersion) return;
            var seen = JsonStore.Load<Dictionary<string, string>>(SeenFile);
            if (seen.GetValueOrDefault(manifestName) == RunningVersion) return;
            seen[manifestName] = RunningVersion;
            try { JsonStore.Save(SeenFile, seen); }
            catch (Exception e) { log.Warn("Could not remember the changelog as shown: " + e.Message); }
            if (firstRun) return;
            changelog = manifest.Changelog;
        }

        var russian = Strings.Current == Language.Russian;
        var notes = changelog?.Short?.For(russian);
        if (string.IsNullOrWhiteSpace(notes)) notes = changelog?.Long?.For(russian);
        if (string.IsNullOrWhiteSpace(notes)) return;
        Show(notes, owner);
    }

    private static void Show(string notes, Window? owner)
    {
        var window = Badge.Shell(380);
        if (owner is { IsVisible: true })
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        var heading = Badge.Caption(Strings.Get("changelog.shortHeading"), 10);
        heading.Foreground = Badge.Text;
        var text = new TextBlock
        {
            Text = notes,
            FontSize = 13,
            LineHeight = 19,
            Foreground = Badge.Text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        };
        var ok = UpdateWindow.Button(Strings.Get("changelog.ok"), primary: true);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 14, 0, 0);
        ok.IsDefault = true;
        ok.Click += (_, _) => window.Close();

        var stack = new StackPanel();
        stack.Children.Add(Badge.Logo());
        stack.Children.Add(Badge.Version(RunningVersion));
        stack.Children.Add(heading);
        stack.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 320,
            Content = text,
        });
        stack.Children.Add(ok);
        window.Content = Badge.Card(stack);
        Badge.Fit(window);
        window.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) window.DragMove(); };
        window.Show();
    }
}
