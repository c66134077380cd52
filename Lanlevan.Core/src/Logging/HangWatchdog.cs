/*
 * Notices a stalled UI thread. Start remembers the calling thread's Dispatcher and starts a
 * background thread that posts a ping to it every second; when a ping stays unanswered for five
 * seconds the log gets one warning, and one line more once the thread answers again. While the
 * window is being resized (Resizing) a stall is expected and not counted.
 */
using System.Windows.Threading;

namespace Lanlevan.Core.Logging;

public static class HangWatchdog
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    private const long HangMs = 5_000;

    private static ManualResetEventSlim? _stop;
    private static volatile bool _resizing;

    /// <summary>Set while the window is in its size/move loop, when the UI thread is expected to stall.</summary>
    public static bool Resizing
    {
        get => _resizing;
        set => _resizing = value;
    }

    /// <summary>Watches the thread this is called on; a running watch is replaced.</summary>
    public static void Start(AppLog log)
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        var stop = new ManualResetEventSlim();
        Interlocked.Exchange(ref _stop, stop)?.Set();
        new Thread(() => Watch(log, dispatcher, stop)) { IsBackground = true, Name = "Hang watchdog" }.Start();
    }

    public static void Stop() => Interlocked.Exchange(ref _stop, null)?.Set();

    private static void Watch(AppLog log, Dispatcher dispatcher, ManualResetEventSlim stop)
    {
        int pending = 0;        // 1 while a ping is out
        long sentAt = 0;        // when the ping now out was posted
        long answeredAt = 0;    // when the last ping ran on the UI thread
        long hungFrom = 0;      // when the ping that went unanswered was posted
        bool reported = false;
        while (!stop.Wait(Interval))
        {
            if (dispatcher.HasShutdownStarted) return;
            long now = Environment.TickCount64;
            if (Volatile.Read(ref pending) == 0)
            {
                if (reported)
                {
                    reported = false;
                    log.Info($"The UI thread answers again after {(Volatile.Read(ref answeredAt) - hungFrom) / 1000.0:0.0} s.");
                }
                pending = 1;
                sentAt = now;
                dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
                {
                    Volatile.Write(ref answeredAt, Environment.TickCount64);
                    Volatile.Write(ref pending, 0);
                });
            }
            else if (Resizing)
            {
                // A stall inside the size/move loop starts counting afresh once it ends.
                sentAt = now;
            }
            else if (!reported && now - sentAt >= HangMs)
            {
                reported = true;
                hungFrom = sentAt;
                log.Warn($"The UI thread has not answered for {(now - sentAt) / 1000} s.");
            }
        }
    }
}
