/*
 * Finds which running process is playing a media track and records the audio of that process tree
 * through Windows process loopback. FindProcess walks the audio sessions of every active render
 * device, ranks each session's process with Score, and breaks ties by the current peak level.
 * Describe caches each process's path, app id and version details, keyed by process start time.
 * Start activates a loopback audio client for the chosen process id, fixes the stream to 48 kHz
 * 16-bit stereo PCM, and runs a background thread that raises Data for each captured packet until
 * Dispose sets the stop flag, or raises Stopped if a capture call fails.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Media;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Lanlevan.Hub.Widget;

/// <summary>
/// Captures the sound of one application and the processes it started.
/// </summary>
internal sealed partial class AppLoopback : IDisposable
{
    public int ProcessId { get; }
    /// <summary>
    /// Raised on the capture thread with a buffer that is reused for the next packet. Only the
    /// first count bytes are valid, so a handler that keeps the audio must copy it before
    /// returning.
    /// </summary>
    public event Action<AppLoopback, byte[], int>? Data;
    public event Action<AppLoopback>? Stopped;

    public const int Rate = 48000;
    public const int Channels = 2;
    public const int Bits = 16;
    /// <summary>
    /// Bytes per frame: 2 channels times 16 bits, divided by 8, gives 4.
    /// </summary>
    private const int BlockAlign = Channels * Bits / 8;

    private readonly IAudioClient _client;
    private readonly IAudioCaptureClient _capture;
    private readonly AutoResetEvent _ready = new(false);
    private readonly Thread _thread;
    /// <summary>
    /// Set only by Dispose; volatile so the capture thread sees the change without a lock.
    /// </summary>
    private volatile bool _stop;

    private AppLoopback(int processId, IAudioClient client)
    {
        ProcessId = processId;
        _client = client;
        // Builds an 18-byte WAVEFORMATEX for PCM by hand: format tag, channel count, sample rate,
        // average bytes per second (48000 × 4 = 192000), block align, bits per sample, and a zero
        // extra-size field.
        var format = Marshal.AllocHGlobal(18);
        try
        {
            Marshal.WriteInt16(format, 0, 0x0001);
            Marshal.WriteInt16(format, 2, Channels);
            Marshal.WriteInt32(format, 4, Rate);
            Marshal.WriteInt32(format, 8, Rate * BlockAlign);
            Marshal.WriteInt16(format, 12, BlockAlign);
            Marshal.WriteInt16(format, 14, Bits);
            Marshal.WriteInt16(format, 16, 0);
            // Shared mode, loopback capture with event signalling, and automatic conversion into
            // this format. The buffer duration is in 100-nanosecond units, so 200000 asks for 20
            // ms.
            _client.Initialize(0,
                AudclntStreamflagsLoopback | AudclntStreamflagsEventcallback | AudclntStreamflagsAutoconvertpcm,
                200_000, 0, format, IntPtr.Zero);
        }
        finally
        {
            // Runs whether Initialize succeeds or throws, so the format block never outlives the
            // constructor.
            Marshal.FreeHGlobal(format);
        }
        _client.GetService(typeof(IAudioCaptureClient).GUID, out var capture);
        _capture = (IAudioCaptureClient)capture;
        // The audio engine sets this event when a packet is ready, which wakes Run.
        _client.SetEventHandle(_ready.SafeWaitHandle.DangerousGetHandle());
        // The thread is only created here; Start runs it after the client has started.
        _thread = new Thread(Run) { IsBackground = true, Name = "App sound for widgets" };
    }

    /// <summary>
    /// If activation throws (timeout or failed HRESULT), no object exists yet, so a failed Start
    /// leaves nothing to dispose. The caller owns the returned object and must Dispose it.
    /// </summary>
    public static AppLoopback Start(int processId)
    {
        var client = Activate(processId);
        var loop = new AppLoopback(processId, client);
        loop._client.Start();
        loop._thread.Start();
        return loop;
    }

    private static IAudioClient Activate(int processId)
    {
        // The 12-byte block holds the activation type value, the target process id and the
        // include-tree mode. The 24-byte PROPVARIANT of type VT_BLOB carries a size of 12 and a
        // pointer to that block.
        var parameters = Marshal.AllocHGlobal(12);
        var prop = Marshal.AllocHGlobal(24);
        try
        {
            Marshal.WriteInt32(parameters, 0, 1);
            Marshal.WriteInt32(parameters, 4, processId);
            Marshal.WriteInt32(parameters, 8, PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE);
            // Zeroes the whole PROPVARIANT first, so its reserved fields are clear before the
            // type, size and pointer are written.
            for (var i = 0; i < 24; i += 8) Marshal.WriteInt64(prop, i, 0);
            Marshal.WriteInt16(prop, 0, VT_BLOB);
            Marshal.WriteInt32(prop, 8, 12);
            Marshal.WriteIntPtr(prop, 16, parameters);

            // ActivateAudioInterfaceAsync returns at once. Completion's event is set from the
            // callback, and this thread blocks on it for at most five seconds.
            var done = new Completion();
            ActivateAudioInterfaceAsync("VAD\\Process_Loopback", typeof(IAudioClient).GUID, prop, done, out var operation);
            if (!done.Wait(TimeSpan.FromSeconds(5))) throw new TimeoutException("Windows did not answer.");
            // The activation result carries its own HRESULT, which becomes an exception here when
            // it reports failure.
            operation.GetActivateResult(out var hr, out var client);
            Marshal.ThrowExceptionForHR(hr);
            return (IAudioClient)client;
        }
        finally
        {
            // Both blocks are freed on every path, including a timeout or a failed activation.
            Marshal.FreeHGlobal(prop);
            Marshal.FreeHGlobal(parameters);
        }
    }

    /// <summary>
    /// The capture thread waits for the event, or at most 200 ms so the stop flag is still
    /// rechecked if no event arrives. It then drains every queued packet before waiting again.
    /// </summary>
    private void Run()
    {
        // Sized for 4800 frames (100 ms at 48 kHz, 4 bytes each). It is replaced by a larger array
        // only when a packet needs more room.
        var bytes = new byte[19_200];
        try
        {
            while (!_stop)
            {
                _ready.WaitOne(200);
                while (!_stop)
                {
                    Check(_capture.GetNextPacketSize(out var frames));
                    // Zero frames means the queue is empty, so the loop goes back to waiting.
                    if (frames == 0) break;
                    Check(_capture.GetBuffer(out var src, out frames, out var flags, out _, out _));
                    var length = (int)frames * BlockAlign;
                    if (bytes.Length < length) bytes = new byte[length];
                    // A packet flagged silent is treated as silence, so zeros are sent instead of
                    // whatever its buffer holds.
                    if ((flags & AudclntBuffersilent) != 0) Array.Clear(bytes, 0, length);
                    else Marshal.Copy(src, bytes, 0, length);
                    // The engine's buffer is released before Data is raised, so a slow handler
                    // does not hold it; handlers receive the copy in bytes.
                    Check(_capture.ReleaseBuffer(frames));
                    Data?.Invoke(this, bytes, length);
                }
            }
        }
        catch (Exception)
        {
            // Any failure ends the thread. Stopped is raised only when the failure was not caused
            // by Dispose.
            if (!_stop) Stopped?.Invoke(this);
        }
    }

    /// <summary>
    /// Used for the PreserveSig capture calls. A negative HRESULT is a failure and becomes an
    /// exception, which ends Run.
    /// </summary>
    private static void Check(int result)
    {
        if (result < 0) Marshal.ThrowExceptionForHR(result);
    }

    public void Dispose()
    {
        // The order matters: set the stop flag, wake the thread, then wait up to one second before
        // the COM objects it uses are released. The wait is skipped when Dispose runs on the
        // capture thread itself, for example from a Data or Stopped handler.
        _stop = true;
        _ready.Set();
        if (Thread.CurrentThread != _thread && _thread.IsAlive) _thread.Join(1000);
        try { _client.Stop(); } catch (Exception) { }
        Marshal.ReleaseComObject(_capture);
        Marshal.ReleaseComObject(_client);
        _ready.Dispose();
    }

    private sealed record AppInfo(string Path, string? AppId, string Description, string Product);

    /// <summary>
    /// Process descriptions keyed by process id, guarded by locking the dictionary itself. The
    /// stored start time stops a reused id from returning a stale entry.
    /// </summary>
    private static readonly Dictionary<int, (DateTime Started, AppInfo Info)> Known = new();

    /// <summary>
    /// Returns the highest-scoring process and the render device carrying its session, or null when
    /// nothing scores above zero. Sessions of this process and sessions without a process id are
    /// skipped, and any session that throws is ignored.
    /// </summary>
    public static (int ProcessId, MMDevice Device)? FindProcess(MediaTrack track, MMDeviceEnumerator devices)
    {
        var bestPid = 0;
        MMDevice? bestDevice = null;
        (int Score, float Peak) best = (0, -1);
        foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            SessionCollection sessions;
            try { sessions = device.AudioSessionManager.Sessions; }
            catch (Exception) { continue; }
            for (var i = 0; i < sessions.Count; i++)
            {
                try
                {
                    var session = sessions[i];
                    var pid = (int)session.GetProcessID;
                    if (pid <= 0 || pid == Environment.ProcessId) continue;
                    var score = Score(track, pid, session.DisplayName);
                    if (score == 0) continue;
                    // Among equal scores the louder session wins. The tiny bonus lets an active
                    // but silent session beat an inactive one with the same peak.
                    var peak = session.AudioMeterInformation.MasterPeakValue
                         + (session.State == AudioSessionState.AudioSessionStateActive ? 0.0001f : 0);
                    if (score > best.Score || score == best.Score && peak > best.Peak)
                        (bestPid, bestDevice, best) = (pid, device, (score, peak));
                }
                catch (Exception) { }
            }
        }
        return best.Score > 0 && bestDevice != null ? (bestPid, bestDevice) : null;
    }

    /// <summary>
    /// Checks in order and returns at the first match. App id equal to the track source scores 100.
    /// Executable name, with or without extension, equal to the source scores 90. A source
    /// containing '!' whose leading id of 4 or more characters appears in the path scores 80.
    /// Session, description or product name equal to the track's app name scores 70. An executable
    /// name of 4 or more characters, spaces removed, found inside the source or app name scores 50.
    /// Anything else scores 0.
    /// </summary>
    private static int Score(MediaTrack track, int pid, string? sessionName)
    {
        var app = Describe(pid);
        if (app == null) return 0;
        var key = track.Source;
        if (!string.IsNullOrEmpty(app.AppId) && string.Equals(app.AppId, key, StringComparison.OrdinalIgnoreCase)) return 100;
        var file = Path.GetFileName(app.Path);
        var exe = Path.GetFileNameWithoutExtension(app.Path);
        if (string.Equals(file, key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(exe, key, StringComparison.OrdinalIgnoreCase))
            return 90;
        // For example, the source "Abcd1234_x!App" gives "Abcd1234": the text before the first
        // '!', then before the first '_'.
        var trackId = key.Split('!')[0].Split('_')[0];
        if (key.Contains('!') && trackId.Length >= 4
            && app.Path.Contains(trackId, StringComparison.OrdinalIgnoreCase))
            return 80;
        if (Same(track.App, sessionName) || Same(track.App, app.Description) || Same(track.App, app.Product)) return 70;
        var named = exe.Replace(" ", "");
        if (named.Length >= 4 && (key.Replace(" ", "").Contains(named, StringComparison.OrdinalIgnoreCase)
             || track.App.Replace(" ", "").Contains(named, StringComparison.OrdinalIgnoreCase)))
            return 50;
        return 0;
    }

    private static bool Same(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The start time is read to validate the cache. If it cannot be read it becomes the default
    /// value, and such entries still match each other.
    /// </summary>
    private static AppInfo? Describe(int pid)
    {
        lock (Known)
        {
            DateTime started;
            try { using var p = Process.GetProcessById(pid); started = p.StartTime; }
            catch (Exception) { started = default; }
            if (Known.TryGetValue(pid, out var cached) && cached.Started == started) return cached.Info;
            var info = Read(pid);
            // Clearing the whole cache once it holds more than 200 entries keeps it bounded
            // without evicting single entries.
            if (Known.Count > 200) Known.Clear();
            // A null result is stored too, so an unreadable process is not reopened until its
            // start time changes.
            Known[pid] = (started, info!);
            return info;
        }
    }

    private static AppInfo? Read(int pid)
    {
        // Limited query access is enough for the image path and app id. If the process cannot be
        // opened, it is not described.
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            var size = sb.Capacity;
            if (!QueryFullProcessImageName(handle, 0, sb, ref size)) return null;
            var path = sb.ToString();
            string? appId = null;
            var length = 512U;
            var aumid = new StringBuilder((int)length);
            // Zero means success. Processes without a packaged app id keep a null AppId.
            if (GetApplicationUserModelId(handle, ref length, aumid) == 0) appId = aumid.ToString();
            string? description = null, product = null;
            try
            {
                // Version info is optional. If it cannot be read, description and product stay
                // null and matching relies on the path and id.
                var info = FileVersionInfo.GetVersionInfo(path);
                description = info.FileDescription;
                product = info.ProductName;
            }
            catch (Exception) { }
            return new AppInfo(path, appId, description, product);
        }
        finally { CloseHandle(handle); }
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint AudclntStreamflagsLoopback = 0x00020000;
    private const uint AudclntStreamflagsEventcallback = 0x00040000;
    private const uint AudclntStreamflagsAutoconvertpcm = 0x80000000;
    private const uint AudclntBuffersilent = 0x2;
    private const int PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0;
    private const short VT_BLOB = 65;

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation operation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetApplicationUserModelId(IntPtr process, ref uint length, StringBuilder id);

    /// <summary>
    /// Completion callback for activation, marked agile so it can be called from any thread. It
    /// only sets the event that Activate waits on.
    /// </summary>
    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        private readonly ManualResetEventSlim _done = new(false);

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation) => _done.Set();

        public bool Wait(TimeSpan timeout) => _done.Wait(timeout);
    }

    /// <summary>
    /// Marks the completion handler as free-threaded, so Windows calls it straight from its own
    /// thread instead of marshalling the call to an apartment this process may never pump.
    /// </summary>
    [ComImport]
    [Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }

    [ComImport]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }

    /// <summary>
    /// COM calls go by vtable slot, so these methods are declared in their native order.
    /// </summary>
    [ComImport]
    [Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig]
        int GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        [PreserveSig]
        int ReleaseBuffer(uint frames);
        [PreserveSig]
        int GetNextPacketSize(out uint frames);
    }

    /// <summary>
    /// COM calls go by vtable slot, so every method is declared in its native order.
    /// </summary>
    [ComImport]
    [Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        void Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity, IntPtr format, IntPtr sessionGuid);
        void GetBufferSize(out uint frames);
        void GetStreamLatency(out long latency);
        void GetCurrentPadding(out uint padding);
        [PreserveSig]
        int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
        void GetMixFormat(out IntPtr format);
        void GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        void Start();
        void Stop();
        void Reset();
        void SetEventHandle(IntPtr handle);
        void GetService([MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }
}
