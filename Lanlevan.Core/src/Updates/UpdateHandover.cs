/*
 * Replaces the running executable with a downloaded build and passes control to it across two
 * processes. The old process calls StartAsync, which preloads assemblies and ends leftovers of an
 * earlier hand-over. It then renames its own executable to a .old file, copies the new build into
 * the original path and creates a named event keyed by its own process id. Last, it starts the new
 * build with that id, a window centre, the theme, the language and a closing flag, and it waits on
 * the returned Departure until the new build sets the event or exits. The new process reads those
 * arguments with Parse and calls TakeOverAsync, which sets the event or kills the old process and
 * waits for it to exit. CleanUp later deletes the .old file, and any failure before the start puts
 * the original executable back.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Ui;

namespace Lanlevan.Core.Updates;

/// <summary>
/// The close of the old build and the opening of the new one.
/// </summary>
public static class UpdateHandover
{
    /// <summary>What tells a fresh build that it arrived as this one and who handed it over.</summary>
    /// <remarks>
    /// The pid rides along so the new build can tell the old one that it has taken over, and the
    /// word rides along last to say the old build will close itself once told.
    /// </remarks>
    public const string Argument = "--updated-from";
    /// <summary>
    /// Always written last by StartAsync, but Parse looks for it anywhere in the list rather than
    /// at a fixed offset.
    /// </summary>
    private const string ClosesItself = "closes-itself";

    /// <summary>
    /// The Local\ prefix places the event in the current session's namespace, and the pid suffix
    /// keeps hand-overs of different processes from sharing one event.
    /// </summary>
    private static string EventName(int pid) => $"Local\\Lanlevan.UpdateHandover.{pid}";

    /// <summary>Loads every assembly the program references, and theirs in turn, before the files on disk are swapped.</summary>
    private static void LoadEverything()
    {
        // A breadth-first walk over references, starting from the entry assembly and this library;
        // names are deduplicated case-insensitively, so each assembly is loaded once even when
        // many reference it.
        HashSet<string> closure = new(StringComparer.OrdinalIgnoreCase);
        Queue<Assembly> pending = new([Assembly.GetEntryAssembly(), typeof(UpdateHandover).Assembly]);

        while (pending.TryDequeue(out Assembly? assembly))
        {
            foreach (AssemblyName name in assembly!.GetReferencedAssemblies())
            {
                if (!closure.Add(name.Name ?? ""))
                    continue;

                // A loaded assembly is queued so its own references are walked too; a load failure
                // only ends that branch.
                try { pending.Enqueue(Assembly.Load(name)); }
                catch (Exception)
                {
                    // Not loadable here; nothing to preload.
                }
            }
        }
    }

    /// <summary>Puts the new build in place of the running one and starts it. Null when that could not be done.</summary>
    public static async Task<Departure?> StartAsync(string downloadedPath, Point centre, AppLog log)
    {
        string target = UpdateService.ExecutablePath;
        if (string.IsNullOrEmpty(target)) { log.Error("Cannot apply the update: the executable path is unknown."); return null; }

        // Rename-aside, then move: the running process holds its module open so the exe cannot be
        // deleted or overwritten in place, but it can be renamed.
        string aside = target + ".old";
        bool moved = false;
        EventWaitHandle? shown = null;
        try
        {
            // Run on the thread pool so that the preload and the process scan do not block the
            // calling thread.
            await Task.Run(LoadEverything);

            // End any leftover of an earlier hand-over first, so the rename below succeeds.
            await Task.Run(EndLeftovers);
            // Clears an older .old file first, because File.Move does not overwrite an existing
            // destination.
            TryDelete(aside);
            File.Move(target, aside);
            // From here on the original executable is no longer at target, so the catch must move
            // it back.
            moved = true;
            File.Copy(downloadedPath, target, overwrite: true);

            // Named after this process, so the new build can tell exactly this one that it has taken over.
            shown = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(Environment.ProcessId));

            // Argument order matters: Parse reads the pid, X, Y, theme and language at fixed
            // offsets after the flag, and the numbers are written in invariant culture so they
            // parse the same under any locale.
            var info = new ProcessStartInfo(target)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(target),
                ArgumentList =
                {
                    Argument, Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                    centre.X.ToString(CultureInfo.InvariantCulture), centre.Y.ToString(CultureInfo.InvariantCulture),
                    // The theme and language travel along, so the new build opens looking like this one.
                    Palette.Current.ToString(), Strings.Current.ToString(), ClosesItself
                }
            };
            Process? next = Process.Start(info)
                ?? throw new InvalidOperationException("the new build did not start");

            // The downloaded copy is removed only after the new build has started, so a failed
            // start leaves it in place.
            TryDelete(downloadedPath);
            log.Info("Update in place. Handing over to the new build.");
            // Ownership of the process and the event passes to Departure, whose Dispose releases
            // both.
            return new Departure(next, shown);
        }
        catch (Exception ex)
        {
            log.Warn($"Could not hand over to the new build ({ex.Message}); putting the old one back.");
            // Released here because no Departure will own it.
            shown?.Dispose();
            // A rollback happens only after a successful rename. TryDelete first removes the
            // copied new build so the move back has a free destination.
            if (moved)
            {
                // Put the old build back where it was, so the install still starts.
                try { TryDelete(target); File.Move(aside, target); }
                catch (Exception back) { log.Error($"Could not put the old build back: {back.Message}"); }
            }
            // Null tells the caller that the old build is still in place and running.
            return null;
        }
    }

    /// <summary>What a launch was handed, if it was handed anything of this kind at all.</summary>
    public sealed record Arrival(int Pid, Point Centre, AppTheme Theme, Language Language, bool Closes);

    /// <summary>
    /// Reads the hand-over out of a launch's arguments. Null for any other launch, and for one
    /// whose values do not read.
    /// </summary>
    public static Arrival? Parse(IReadOnlyList<string> args)
    {
        int flag = args.ToList().IndexOf(Argument);
        // Five values must follow the flag: with the flag at index 0, a list of six entries is the
        // smallest accepted.
        if (flag < 0 || flag + 5 >= args.Count) return null;

        CultureInfo culture = CultureInfo.InvariantCulture;
        // An unreadable pid or coordinate rejects the whole hand-over.
        if (!int.TryParse(args[flag + 1], culture, out int pid)
            || !double.TryParse(args[flag + 2], NumberStyles.Float, culture, out double x)
            || !double.TryParse(args[flag + 3], NumberStyles.Float, culture, out double y))
        {
            return null;
        }

        // An unrecognised theme or language name falls back to the current setting instead of
        // rejecting the launch.
        AppTheme theme = Enum.TryParse(args[flag + 4], out AppTheme parsed) ? parsed : Palette.Current;
        Language language = Enum.TryParse(args[flag + 5], out Language parsedLanguage) ? parsedLanguage : Strings.Current;
        return new Arrival(pid, new Point(x, y), theme, language, args.Contains(ClosesItself));
    }

    /// <summary>
    /// Takes over from the build that started this one, and returns once that build has exited
    /// or thirty seconds have passed.
    /// </summary>
    public static async Task TakeOverAsync(Arrival arrival)
    {
        // With the flag, the old build is waiting on its own event and exits by itself; without
        // it, the old process is killed outright.
        if (arrival.Closes)
            Signal(arrival.Pid);      // tells the old build to close itself
        else
            await Task.Run(() => End(arrival.Pid)); // an old build that does not close itself

        // In both cases the method returns only after the old process exits or 30 seconds pass,
        // whichever comes first.
        await WaitForExitAsync(arrival.Pid, TimeSpan.FromSeconds(30));
    }

    /// <summary>Closes the build that is being replaced.</summary>
    private static void End(int pid)
    {
        try
        {
            using Process previous = Process.GetProcessById(pid);
            using Process self = Process.GetCurrentProcess();
            // Another program may now hold the pid, so only a process whose name starts with this
            // one's is killed.
            if (!previous.ProcessName.StartsWith(self.ProcessName, StringComparison.OrdinalIgnoreCase))
                return;

            previous.Kill();
            previous.WaitForExit(30000);
        }
        catch (Exception)
        {
            // Already gone, or not reachable from here.
        }
    }

    /// <summary>Tells the build with this pid that its replacement has taken over.</summary>
    private static void Signal(int pid)
    {
        try
        {
            // If the event no longer exists, nothing is set and no error is raised.
            if (EventWaitHandle.TryOpenExisting(EventName(pid), out EventWaitHandle? signal))
                using (signal) signal.Set();
        }
        catch (Exception)
        {
            // The old build simply runs out its own wait.
        }
    }

    private static async Task WaitForExitAsync(int pid, TimeSpan atMost)
    {
        try
        {
            using Process previous = Process.GetProcessById(pid);
            using CancellationTokenSource timeout = new(atMost);
            // A timeout or an unknown pid throws and is swallowed, so the caller continues either
            // way.
            await previous.WaitForExitAsync(timeout.Token);
        }
        catch (Exception)
        {
            // The other build is gone already — which is what was waited for.
        }
    }

    /// <summary>Deletes the previous build if a hand-over left it behind; a failure just waits for next launch.</summary>
    public static void CleanUp()
    {
        // Not awaited: the caller returns at once while deletion is retried in the background.
        _ = Task.Run(async () =>
        {
            string? target = UpdateService.ExecutablePath;
            if (string.IsNullOrEmpty(target))
                return;

            string aside = target + ".old";
            const int Attempts = 20;
            // Up to 20 tries half a second apart, about ten seconds in all, stopping as soon as
            // the file is gone; the retries cover a file that is still in use at the first
            // attempt.
            for (int attempt = 0; attempt < Attempts && File.Exists(aside); attempt++)
            {
                TryDelete(aside);
                await Task.Delay(500);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>Ends any process still running from the renamed-aside previous build, so it can be replaced.</summary>
    /// <returns>Whether any survivor of the old build was ended.</returns>
    public static bool EndLeftovers()
    {
        string? target = UpdateService.ExecutablePath;
        if (string.IsNullOrEmpty(target)) return false;

        string aside = target + ".old";
        int self = Environment.ProcessId;
        bool ended = false;

        // Candidates are processes named after the executable; among them, only those whose main
        // module is the .old path count, and this process is skipped.
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)))
        {
            using Process candidate = process;
            try
            {
                if (candidate.Id == self) continue;
                // Reading MainModule can throw for a process this one may not inspect, and the
                // catch then skips that process.
                if (!string.Equals(candidate.MainModule?.FileName, aside, StringComparison.OrdinalIgnoreCase))
                    continue;

                candidate.Kill();
                // Waits up to five seconds so that the .old file is released before StartAsync
                // deletes it and renames over it.
                candidate.WaitForExit(5000);
                ended = true;
            }
            catch (Exception)
            {
                // Already on its way out, or its main module is not readable from here.
            }
        }

        return ended;
    }

    /// <summary>
    /// Every failure is swallowed, so callers treat deletion as best-effort and check File.Exists
    /// where it matters.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception)
        {
            // Left behind; a later clean-up may remove it.
        }
    }

    /// <summary>
    /// The started new build, and the event it sets once it has taken over.
    /// </summary>
    public sealed class Departure : IDisposable
    {
        private readonly Process next;
        /// <summary>
        /// A manual-reset event, so once the new build sets it, it stays set and a late poll still
        /// sees it.
        /// </summary>
        private readonly EventWaitHandle opened;

        public Departure(Process next, EventWaitHandle shown)
        {
            this.next = next;
            opened = shown;
        }

        public async Task<bool> WaitForTakeoverAsync(TimeSpan atMost)
        {
            // Polls every 30 ms instead of blocking on the handle, so the calling thread stays
            // free and a new build that dies early is noticed.
            DateTime until = DateTime.UtcNow + atMost;
            while (DateTime.UtcNow < until)
            {
                // The event is checked before HasExited, so a build that took over and then exited
                // still counts as a takeover.
                if (opened.WaitOne(0))
                    return true;
                if (next.HasExited)
                    return false;
                await Task.Delay(30);
            }
            // Running out of time without either signal counts as no takeover.
            return false;
        }

        public bool Gone => next.HasExited;

        public void Dispose()
        {
            opened.Dispose();
            next.Dispose();
        }
    }
}
