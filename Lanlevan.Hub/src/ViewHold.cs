/*
 * Reasons live in a set, and the timers for timed holds in a map keyed by the same name; every
 * change ends in Apply, which compares the set with the view's current visibility.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Lanlevan.Hub;

/// <summary>
/// Keeps a view hidden for as long as any reason to hold it remains,
/// and shows it again the moment none does.
///
/// Reasons stack rather than replace one another: each is lifted by name through
/// <see cref="Release"/>, or by its own timer when it was given a time limit.
/// Only a view that this hid is shown again.
/// </summary>
internal sealed class ViewHold(FrameworkElement view)
{
    private readonly HashSet<string> _reasons = [];
    private readonly Dictionary<string, DispatcherTimer> _timers = [];
    private bool _hidden;

    /// <summary>
    /// Holding a reason again restarts its limit: the old timer is stopped and replaced. Example:
    /// Hold("load", 5 s) and again two seconds later releases seven seconds after the first call.
    /// </summary>
    public void Hold(string why, TimeSpan atMost)
    {
        _reasons.Add(why);
        if (_timers.Remove(why, out var old)) old.Stop();
        var timer = new DispatcherTimer { Interval = atMost };
        timer.Tick += (_, _) => Release(why);
        _timers[why] = timer;
        timer.Start();
        Apply();
    }

    /// <summary>Holds with no time limit; only <see cref="Release"/> lifts it.</summary>
    public void Hold(string why)
    {
        // Drops any earlier time limit for this reason, turning a timed hold into an open-ended
        // one.
        if (_timers.Remove(why, out var timer)) timer.Stop();
        _reasons.Add(why);
        Apply();
    }

    public void Release(string why)
    {
        if (_timers.Remove(why, out var timer)) timer.Stop();
        // Releasing a reason that is not held changes nothing and skips Apply.
        if (_reasons.Remove(why)) Apply();
    }

    public void Apply()
    {
        if (_reasons.Count > 0)
        {
            // Visible is the only state worth handling: Hidden or Collapsed means
            // someone else has already taken responsibility for the view.
            if (view.Visibility == Visibility.Visible)
            {
                view.Visibility = Visibility.Hidden;
                _hidden = true;
            }
        }
        else if (_hidden)
        {
            _hidden = false;
            // Only a view still hidden the way this left it is shown again.
            if (view.Visibility == Visibility.Hidden) view.Visibility = Visibility.Visible;
        }

    }
}
