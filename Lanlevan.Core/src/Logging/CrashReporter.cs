/*
 * Records the app's crashes as crash reports (CrashReportWire) in crash-reports.json in the data
 * folder. Install hooks the unhandled exceptions of the process and the unobserved ones of tasks;
 * the app passes the UI thread's own through Caught. A crash with the signature of a report
 * already kept for the same app raises that report's Count and LastAt instead of adding another.
 * Recording never throws: a report that cannot be written is only logged.
 */
using System.IO;
using System.Runtime.InteropServices;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Updates;

namespace Lanlevan.Core.Logging;

public static class CrashReporter
{
    /// <summary>How many stack frames, after the exception's type, make up a signature.</summary>
    private const int SignatureFrames = 3;

    private static readonly Lock Gate = new();
    private static AppLog? _log;
    private static string _app = "";

    public static string FilePath => Path.Combine(LanlevanPaths.DataDirectory, "crash-reports.json");

    /// <summary>Text about what the app was showing, asked for when a crash is recorded.</summary>
    public static Func<string>? Context { get; set; }

    /// <summary>Starts recording the crashes of <paramref name="app"/> ("Hub", "Companion").</summary>
    public static void Install(AppLog log, string app)
    {
        _log = log;
        _app = app;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is not Exception ex) return;
            log.Error("Unhandled exception" + (e.IsTerminating ? ", the app ends" : ""), ex);
            Record("unhandled", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            log.Error("Unobserved task exception", e.Exception);
            Record("task", e.Exception);
        };
    }

    /// <summary>An exception the app caught itself (on the UI thread) and still wants reported.</summary>
    public static void Caught(Exception ex) => Record("caught", ex);

    private static void Record(string kind, Exception ex)
    {
        try
        {
            var now = DateTimeOffset.Now;
            string signature = SignatureOf(ex);
            using (Gate.EnterScope())
            {
                var reports = JsonStore.Load<List<CrashReportWire>>(FilePath);
                if (reports.Find(r => r.App == _app && r.Signature == signature) is { } seen)
                {
                    seen.Count++;
                    seen.LastAt = now;
                }
                else
                {
                    reports.Add(new CrashReportWire
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Kind = kind,
                        App = _app,
                        AppVersion = UpdateService.CurrentVersion,
                        Type = ex.GetType().FullName,
                        HResult = ex.HResult,
                        Message = ex.Message,
                        Stack = ex.ToString(),
                        Signature = signature,
                        Count = 1,
                        FirstAt = now,
                        LastAt = now,
                        Context = ContextText(),
                        Machine = $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}, "
                            + $"{Environment.ProcessorCount} cores, {RuntimeInformation.FrameworkDescription}",
                        Log = CrashReportWire.Tail(_log?.Snapshot(), CrashReportWire.MaxLogChars),
                    });
                }
                JsonStore.Save(FilePath, reports);
            }
        }
        catch (Exception problem)
        {
            _log?.Warn("Could not record the crash report: " + problem.Message);
        }
    }

    /// <summary>
    /// The exception's type and its top frames without file names or line numbers, so the same
    /// fault in another build or run gives the same text, e.g.
    /// "System.NullReferenceException | at A.B.C() | at A.B.D(Int32 n)".
    /// </summary>
    private static string SignatureOf(Exception ex)
    {
        var frames = (ex.StackTrace ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(" in ", 2)[0])
            .Take(SignatureFrames);
        string text = string.Join(" | ", [ex.GetType().FullName ?? "?", .. frames]);
        return text.Length > 400 ? text[..400] : text;
    }

    /// <summary>The app's context text; a failing context gives the reason instead.</summary>
    private static string? ContextText()
    {
        try { return Context?.Invoke(); }
        catch (Exception ex) { return "context unavailable: " + ex.Message; }
    }
}
