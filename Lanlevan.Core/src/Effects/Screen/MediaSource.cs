/*
 * Plays media as a stream of frames: a decode thread fills pooled pixel buffers and publishes each
 * one into a single slot, and the effect takes it from there and hands it back when drawn. Open
 * picks the kind of source from the file extension, starts its thread and blocks until that thread
 * reports it is open, fails, or runs past ten seconds. A subclass's Decode must set Width and
 * Height before calling Opened and before renting any buffer, because buffer sizes are derived
 * from them. Dispose raises Stopping, which the decode loops and Pause watch, then waits briefly
 * for the thread.
 */
using System.Collections.Concurrent;
using System.IO;

namespace Lanlevan.Core.Effects.Screen;

/// <summary>
/// A source of frames for a screen effect, decoded on a thread of its own. Every kind of
/// media we can show is one of these, so the same effect can show a movie, a looping gif
/// or a single picture without caring which it is.
///
/// The source keeps a small pool of frame buffers that are handed back once they have
/// been drawn, so playing doesn't allocate a new frame each time. When a new frame is
/// ready before the effect has used the last one, it replaces that one in place: frames
/// are dropped rather than queued.
/// </summary>
public abstract class MediaSource : IDisposable
{
    /// <summary>
    /// Lower case with the dot, to match the lowered result of Path.GetExtension.
    /// </summary>
    private static readonly string[] VideoExtensions =
        [".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".webm"];
    public static readonly string[] PictureExtensions =
        [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff"];
    /// <summary>
    /// A new list on every read, pictures first.
    /// </summary>
    public static IReadOnlyList<string> Extensions => [.. PictureExtensions, .. VideoExtensions];

    /// <summary>The limit on either side of a frame, so a very large picture can't cost
    /// hundreds of megabytes a frame times however many of them the pool has spare.</summary>
    protected const int MaxSide = 3840;

    /// <summary>
    /// Filled by Return on the effect's thread and emptied by Rent on the decode thread, so it has
    /// to be a concurrent collection.
    /// </summary>
    private readonly ConcurrentBag<byte[]> _pool = [];
    /// <summary>
    /// Set either by Opened or when Decode ends, so Start wakes even when Decode throws before
    /// opening.
    /// </summary>
    private readonly ManualResetEventSlim _opened = new();
    private readonly Thread _thread;
    private Exception? _openError;
    /// <summary>
    /// The one frame waiting to be taken; only ever swapped atomically, never queued.
    /// </summary>
    private Frame? _pending;

    /// <summary>
    /// One frame's pixels, four bytes each, <see cref="Width"/> by <see cref="Height"/>.
    /// </summary>
    public sealed record Frame(byte[] Pixels);
    /// <summary>
    /// Written by Dispose on another thread and read inside the decode loops, hence volatile.
    /// </summary>
    protected volatile bool Stopping;
    public int Width { get; protected set; }
    public int Height { get; protected set; }
    public abstract bool IsVideo { get; }

    protected abstract void Decode();

    protected MediaSource(bool sta)
    {
        // Created here but only started in Start, once the subclass constructor has stored its
        // fields.
        _thread = new(() =>
        {
            try
            {
                Decode();
            }
            catch (Exception ex)
            {
                // Only the first failure is kept.
                _openError ??= ex;
            }
            finally
            {
                _opened.Set();
            }
        })
        {
            // A background thread doesn't keep the process alive if Dispose is never called.
            IsBackground = true,
            Name = "Lanlevan media effect",
        };
        if (sta) _thread.SetApartmentState(ApartmentState.STA);
    }

    /// <summary>
    /// Opens a picture or video and starts decoding it on a thread of its own. It
    /// returns once that thread knows what it's playing, and throws whatever kept it
    /// from opening.
    /// </summary>
    /// <param name="start">Where in the video to start, in seconds.</param>
    /// <param name="end">Where in the video to finish, in seconds; 0 for the end of it.</param>
    /// <param name="maxWidth">A cap on the width for video frames. 0 means no cap.</param>
    /// <param name="mask">How soft the edge of a picture's shape is. A picture gets a
    /// shape from its alpha channel and its brightness. Null means play it exactly as it
    /// was drawn, which is right for a gif, and for a PNG that's already cut out.</param>
    public static MediaSource Open(
        string file,
        double start = 0, double end = 0, bool loop = true, int maxWidth = 0,
        double? mask = null)
    {
        // The case of the extension doesn't matter: "clip.MP4" plays as a video.
        MediaSource source = IsVideoFile(file)
            ? new VideoMedia(file, start, end, loop, maxWidth)
            : new PictureMedia(file, mask);
        source.Start();
        return source;
    }

    /// <summary>Whether this is one of the video formats, or anything else, which gets
    /// treated as a picture and will fail to open if it isn't one.</summary>
    public static bool IsVideoFile(string file) =>
        VideoExtensions.Contains(Path.GetExtension(file).ToLowerInvariant());

    /// <summary>
    /// How long this video runs for, without decoding any of it. A picture
    /// doesn't have one, which is null — a gif does, and counts up to where it
    /// would play again. Null for a file that can't be read.
    /// </summary>
    public static TimeSpan? LengthOf(string file)
    {
        try
        {
            return IsVideoFile(file) ? VideoMedia.Length(file) : PictureMedia.Length(file);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Start()
    {
        _thread.Start();
        if (!_opened.Wait(TimeSpan.FromSeconds(10)))
        {
            Dispose();
            throw new TimeoutException("the picture or video took too long to open");
        }
        // A failed open stops the thread before rethrowing, so the caller never gets a source to
        // dispose.
        if (_openError is { } error)
        {
            Dispose();
            throw error;
        }
    }

    /// <summary>Called from the decode thread once it knows what it's playing, so the
    /// effect can start before the first frame is ready.</summary>
    protected void Opened() => _opened.Set();

    /// <summary>
    /// The frame the effect wants to draw next, or null if it's asked before a new one
    /// is ready.
    /// </summary>
    public Frame? TakeFrame() => Interlocked.Exchange(ref _pending, null);

    /// <summary>Hands a buffer back once nothing is still drawing it.</summary>
    public void Return(Frame frame)
    {
        // Buffers of any other size are dropped, so the pool only holds ones that fit: a 100 by 50
        // frame needs 20,000 bytes.
        if (frame.Pixels.Length == Width * Height * 4) _pool.Add(frame.Pixels);
    }

    /// <summary>
    /// A reused buffer still holds an old frame, so whoever rents it must overwrite all of it.
    /// </summary>
    protected byte[] Rent() =>
        _pool.TryTake(out var buffer) ? buffer : new byte[Width * Height * 4];

    /// <summary>A new frame replaces one that hasn't been taken, and that one's buffer
    /// goes straight back into the pool.</summary>
    protected void Publish(byte[] pixels)
    {
        // The swap means an untaken frame is returned by whichever thread displaced it, never lost
        // and never drawn twice.
        var replaced = Interlocked.Exchange(ref _pending, new Frame(pixels));
        if (replaced is not null) Return(replaced);
    }

    /// <summary>
    /// Waits for a frame's own delay before the next — unless the effect is stopping,
    /// in which case it returns sooner.
    /// </summary>
    protected void Pause(TimeSpan wait)
    {
        // A 100 ms wait becomes about six 15 ms sleeps and one of around 10 ms.
        var deadline = DateTime.UtcNow + wait;
        while (!Stopping && DateTime.UtcNow < deadline)
            // Not one long sleep: a gif with a long delay would keep Dispose waiting for it,
            // so this wakes at least every 15 ms to look at Stopping.
            Thread.Sleep(TimeSpan.FromMilliseconds(
                Math.Clamp((deadline - DateTime.UtcNow).TotalMilliseconds, 1, 15)));
    }

    public void Dispose()
    {
        Stopping = true;
        // A thread can't wait for itself to end, so called from the decode thread this only
        // asks it to stop.
        if (_thread.IsAlive && Thread.CurrentThread != _thread) _thread.Join(TimeSpan.FromSeconds(2));
        // Once the two-second Join runs out it returns anyway, with the thread possibly still
        // running.
        GC.SuppressFinalize(this);
    }

}
