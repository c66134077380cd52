/*
 * Which rights this process runs with, and the hand-offs between one process of an app and the
 * next. A successor or a restart is the same program started again with "--after=<pid>" added;
 * WaitForPredecessor, early in the new process, reads that and waits until the old one has gone,
 * so the new one never meets it holding the single-instance claim or the tray.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Lanlevan.Core.Interop;

public static class Elevation
{
    /// <summary>Carries the process id of the process this one follows, e.g. "--after=1234".</summary>
    private const string AfterPrefix = "--after=";

    /// <summary>How long a successor waits for its predecessor before going on regardless.</summary>
    private static readonly TimeSpan PredecessorWait = TimeSpan.FromSeconds(15);

    /// <summary>Whether this process runs as administrator.</summary>
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Waits for the process named by "--after=" to end; returns at once without one.</summary>
    public static void WaitForPredecessor(string[] args)
    {
        var after = args.FirstOrDefault(a => a.StartsWith(AfterPrefix, StringComparison.OrdinalIgnoreCase));
        if (after is null || !int.TryParse(after.AsSpan(AfterPrefix.Length), out var pid)) return;
        try
        {
            using var predecessor = Process.GetProcessById(pid);
            predecessor.WaitForExit(PredecessorWait);
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>Starts this program again, to run once this process has ended.</summary>
    public static void StartSuccessor(IReadOnlyList<string>? args = null) => Start(args ?? []);

    /// <summary>Starts this program again with <paramref name="args"/>; true when the new process
    /// started, so this one may quit.</summary>
    public static bool Restart(IEnumerable<string> args) => Start(args);

    private static bool Start(IEnumerable<string> args)
    {
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            foreach (var argument in args.Where(a => !a.StartsWith(AfterPrefix, StringComparison.OrdinalIgnoreCase)))
                start.ArgumentList.Add(argument);
            start.ArgumentList.Add(AfterPrefix + Environment.ProcessId);
            using var process = Process.Start(start);
            return process is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the window in front belongs to a program running as administrator while this one
    /// does not - our keys and hooks do not reach it. <paramref name="exe"/> is its file name
    /// without extension.
    /// </summary>
    public static bool ForegroundIsAboveUs(out string exe)
    {
        exe = "";
        var window = GetForegroundWindow();
        if (window == 0 || GetWindowThreadProcessId(window, out var pid) == 0 || pid == Environment.ProcessId) return false;
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == 0) return false;
        try
        {
            var path = new StringBuilder(1024);
            var size = path.Capacity;
            if (QueryFullProcessImageName(process, 0, path, ref size))
                exe = Path.GetFileNameWithoutExtension(path.ToString());
            if (!OpenProcessToken(process, TokenQuery, out var token))
                return Marshal.GetLastWin32Error() == ErrorAccessDenied && !IsElevated();
            try
            {
                var elevated = GetTokenInformation(token, TokenElevation, out var value, sizeof(int), out _) && value != 0;
                return elevated && !IsElevated();
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenElevation = 20;
    private const int ErrorAccessDenied = 5;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returned);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
