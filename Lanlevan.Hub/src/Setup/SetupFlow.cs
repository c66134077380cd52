/*
 * Runs the first-run dialogs in sequence and turns how they were left into a Result. Each dialog
 * is modal and opens centred on the point where the previous one ended, so the windows appear to
 * stay in place even if the user dragged one. After the full walkthrough, the summary repeats
 * until it is left without a row click, reopening a single step for each click. The setup-done
 * flag is saved however the run ends.
 */
using System.Windows;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub.Setup;

/// <summary>The swoosh-in first-run walkthrough: welcome, the numbered steps, then a summary.</summary>
public static class SetupFlow
{
    /// <summary>What a finished run landed on, since the flow can end somewhere else because a row was clicked or the summary button pressed.</summary>
    public readonly record struct Result(bool Finished, bool OpenSettings);

    /// <summary>Runs the walkthrough and marks setup as done however it ends.</summary>
    public static Result Run(HubService hub, Point centre)
    {
        try
        {
            return RunWindows(hub, centre);
        }
        finally
        {
            // In finally so an exception or a closed window still records setup as completed.
            hub.Config.SetupCompleted = true;
            hub.SaveConfig();
        }
    }

    private static Result RunWindows(HubService hub, Point centre)
    {
        // Each window centres on the last one's centre
        var welcome = Place(new WelcomeWindow(hub), centre);
        welcome.ShowDialog();
        centre = Centre(welcome);

        switch (welcome.Choice)
        {
            case WelcomeChoice.Closed:
                return new Result(Finished: false, OpenSettings: false);
            // "Load existing settings": nothing to set up, just let the hub carry on into the page editor
            case WelcomeChoice.Loaded:
                // OpenSettings asks the caller to continue into settings only when no platform is
                // linked yet.
                return new Result(Finished: true, OpenSettings: NoPlatformLinked(hub));
            // Recommended mode: apply the defaults and finish without the summary
            case WelcomeChoice.Recommended:
                SetupDefaults.ApplyRecommended(hub);
                return new Result(Finished: true, OpenSettings: true);
            default:
                // The full walkthrough starts with no step preselected.
                var walkthrough = Place(new SetupWindow(hub, openAt: null), centre);
                walkthrough.ShowDialog();
                centre = Centre(walkthrough);
                // A skipped run ends here; the walkthrough is still marked done
                if (!walkthrough.Finished) return new Result(Finished: false, OpenSettings: false);
                break;
        }

        // The summary exists only so a setting made along the way can still be reversed: a row click jumps the walkthrough back to that step and then comes
        // back here, instead of taking the user through every earlier page again just to turn one thing off.
        while (true)
        {
            var finish = Place(new FinishWindow(hub), centre);
            finish.ShowDialog();
            centre = Centre(finish);

            // Edit is null when the window was closed or the bottom button was used; Opened tells
            // those apart.
            if (finish.Edit is not { } step)
            {
                if (finish.Opened) return new Result(Finished: true, OpenSettings: NoPlatformLinked(hub));
                return new Result(Finished: false, OpenSettings: false);
            }

            // Opens the walkthrough on just the clicked step; the loop then builds a fresh summary
            // so it shows the new value.
            var editor = Place(new SetupWindow(hub, openAt: step), centre);
            editor.ShowDialog();
            centre = Centre(editor);
        }
    }

    private static bool NoPlatformLinked(HubService hub) => !hub.Platforms.All.Any(p => p.Status.Linked);

    /// <summary>Puts the window so its centre lands on the point.</summary>
    private static T Place<T>(T window, Point centre) where T : Window
    {
        // Manual is required, or WPF ignores Left and Top and places the window itself.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Example: FinishWindow is 460 by 520, so a centre of (960, 540) gives Left 730 and Top
        // 280.
        window.Left = centre.X - (window.Width / 2);
        window.Top = centre.Y - (window.Height / 2);
        return window;
    }

    /// <summary>The middle of the window as it was actually shown, which is what the next window has to land on.</summary>
    private static Point Centre(Window window) => new(window.Left + (window.Width / 2), window.Top + (window.Height / 2));
}
