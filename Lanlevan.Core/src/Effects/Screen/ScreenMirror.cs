/*
 * Shares the handle and size of a GPU texture with other processes through a 64-byte named
 * memory-mapped region. Open creates the region and stamps the magic value. Claim hands out the
 * single Feed, whose Push copies each frame into a shared texture; on first use or a size change
 * it rebuilds that texture and calls Publish, which writes handle, size and generation under a
 * seqlock. Gate guards all static state in this process. Reader maps the same name read-only and
 * retries until it sees a stable even sequence, and Close sets the stop flag before dropping the
 * mapping.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Lanlevan.Core.Effects.Screen;

/// <summary>
/// The duplication feed. The shared texture carries the frame; this carries the texture. Both
/// processes name the file, so neither waits for the other's pipe and the creation order is free —
/// each end opens when it is ready and finds out then whether the peer is there.
///
/// One writer, many may watch: every duplicating effect takes the same frame rather than grabbing
/// its own.
/// </summary>
public static partial class ScreenMirror
{
    const int Magic = 0x4D525244;
    /// <summary>
    /// Only bytes 0 to 31 are used: the handle takes 8 bytes at offset 8, and every other field is
    /// a 4-byte int.
    /// </summary>
    const int Size = 64;

    const int AtMagic = 0;       // written once, on open, so the other end can tell this is one of ours
    const int AtSequence = 4;    // odd while a publish is in flight
    const int AtHandle = 8;
    const int AtWidth = 16;
    const int AtHeight = 20;
    const int AtGeneration = 24; // bumped on every publish, which happens on resize
    const int AtStop = 28;

    static readonly Lock Gate = new();
    static MemoryMappedFile _file;
    static MemoryMappedViewAccessor _view;
    static Feed _owner;
    /// <summary>
    /// Process-wide rather than per Feed, so a Feed claimed after an earlier one was released
    /// continues the count, and a watcher sees every republish as a new generation.
    /// </summary>
    static int _generation;

    /// True while the endpoint is standing, duplicating or not.
    public static bool Active { get { lock (Gate) return _view != null; } }

    /// A consistent snapshot of the channel as a watcher reads it.
    public readonly record struct State(long Handle, int Width, int Height, int Generation, bool Stop);

    // ────────────────────────────────── endpoint ────────────────────────────────────

    /// Stands the endpoint up. Writing the magic tells a watcher the handle area is one of ours
    /// and not garbage the file already held.
    public static void Open(string name)
    {
        lock (Gate)
        {
            if (_view != null) return;
            // CreateNew throws if the name already exists, so an existing mapping under this name
            // makes Open fail instead of sharing it, and _view stays null.
            _file = MemoryMappedFile.CreateNew(name, Size);
            _view = _file.CreateViewAccessor(0, Size);
            _view.Write(AtMagic, Magic);
        }
    }

    public static void Close()
    {
        lock (Gate)
        {
            if (_view == null) return;
            // Flag the stop for watchers before the channel goes away.
            _view.Write(AtStop, 1);
            // A Reader holds its own handle to the mapping, so it can still read the stop flag
            // after this side disposes.
            _view.Dispose();
            _file?.Dispose();
            _view = null;
            _file = null;
        }
    }

    // ─────────────────────────────────── feed ───────────────────────────────────────

    /// One per live endpoint. It owns the shared texture for as long as it exists; on Dispose
    /// the texture goes and the channel is free to be claimed again.
    internal static Feed Claim(ID3D11Device device, ID3D11DeviceContext context)
    {
        lock (Gate)
        {
            // Null means no endpoint is open or another Feed already owns the channel; the owner
            // must dispose its Feed to free the slot.
            if (_view == null || _owner != null) return null;
            return _owner = new Feed(device, context);
        }
    }

    /// Odd sequence while a publish is in flight: a watcher that reads the same even value around
    /// its reads got a consistent set. Standard seqlock.
    static void Publish(Feed feed, long handle, int width, int height)
    {
        lock (Gate)
        {
            // A publish from a Feed that lost ownership, or after Close, is dropped silently.
            if (_view == null || !ReferenceEquals(_owner, feed)) return;
            var q = _view.ReadInt32(AtSequence);
            // Example: a sequence of 4 becomes 5 here and 6 at the end, so a reader that sees 5,
            // or sees 4 before its reads and 6 after, reads again.
            _view.Write(AtSequence, q + 1);
            // The barriers keep the field writes inside the odd window.
            Thread.MemoryBarrier();
            _view.Write(AtHandle, handle);
            _view.Write(AtWidth, width);
            _view.Write(AtHeight, height);
            _view.Write(AtGeneration, ++_generation);
            Thread.MemoryBarrier();
            _view.Write(AtSequence, q + 2);
        }
    }

    static void Release(Feed feed)
    {
        lock (Gate) { if (ReferenceEquals(_owner, feed)) _owner = null; }
    }

    internal sealed class Feed : IDisposable
    {
        readonly ID3D11Device _device;
        readonly ID3D11DeviceContext _context;
        ID3D11Texture2D _shared;
        ID3D11RenderTargetView _target;
        IDXGIKeyedMutex _mutex;
        int _width, _height;

        public Feed(ID3D11Device device, ID3D11DeviceContext context)
        {
            _device = device;
            _context = context;
        }

        /// Keyed-mutex acquire with no wait, since an effect thread that stalls on the peer has
        /// built itself a hang. Busy just means the peer was inside its blit, and the next frame
        /// takes what the last one left — a momentary lag.
        public void Push(ID3D11Texture2D frame, int width, int height)
        {
            // A new Feed has no texture, so the first Push always builds one; a resize rebuilds it
            // and republishes the handle.
            if (width != _width || height != _height || _shared == null) Make(width, height);
            // A failed acquire drops this frame rather than queueing it.
            if (!TryAcquire(_mutex, 0, 0)) return;
            _context.CopyResource(_shared, frame);
            // Releasing with key 1 means the next acquire that succeeds must use key 1.
            _mutex.ReleaseSync(1);
            // Submits the copy now instead of leaving it in this context's pending batch.
            _context.Flush();
        }

        public void Dispose()
        {
            // Before the texture goes, clear it so a watcher that still holds the handle sees an
            // empty frame. Claiming the mutex is the same ownership the watchers must win.
            try
            {
                // If the acquire fails, the clear is skipped and teardown goes on.
                if (_mutex != null && TryAcquire(_mutex, 0, 250))
                {
                    _context.ClearRenderTargetView(_target, new Color4(0, 0, 0, 0));
                    _mutex.ReleaseSync(1);
                    _context.Flush();
                }
            }
            catch (Exception) { } // the peer is not obliged to cooperate through its own teardown

            // The texture is freed before the slot opens, so a later Claim never overlaps with it.
            Free();
            Release(this);
        }

        void Make(int width, int height)
        {
            Free();
            // One mip and one sample with a keyed mutex; the render-target binding is what lets
            // Dispose clear it.
            _shared = _device.CreateTexture2D(new Texture2DDescription(
                Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
                BindFlags.RenderTarget | BindFlags.ShaderResource,
                ResourceUsage.Default, CpuAccessFlags.None, 1, 0,
                ResourceOptionFlags.SharedKeyedMutex));
            _target = _device.CreateRenderTargetView(_shared);
            _mutex = _shared.QueryInterface<IDXGIKeyedMutex>();
            _width = width; _height = height;
            // The using disposes only this DXGI interface reference, not the texture.
            using var resource = _shared.QueryInterface<IDXGIResource>();
            Publish(this, resource.SharedHandle.ToInt64(), width, height);
        }

        void Free()
        {
            // The mutex and view go before the texture they were taken from.
            _mutex?.Dispose(); _target?.Dispose(); _shared?.Dispose();
            _mutex = null; _target = null; _shared = null;
        }
    }

    // ─────────────────────────────────── peer ───────────────────────────────────────

    /// Watcher side, for tools: reads the channel without a Direct3D device of its own.
    public sealed class Reader : IDisposable
    {
        readonly MemoryMappedFile _file;
        readonly MemoryMappedViewAccessor _view;

        public Reader(string name)
        {
            // OpenExisting throws if the endpoint has not opened yet, so a watcher started first
            // has to retry the construction itself.
            _file = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            _view = _file.CreateViewAccessor(0, Size, MemoryMappedFileAccess.Read);
            // The one test a file can answer for the peer on a shared name: whoever else owns it
            // is not the endpoint, and the handle area in it is not ours to read.
            if (_view.ReadInt32(AtMagic) != Magic)
            {
                _view.Dispose();
                _file.Dispose();
                throw new InvalidOperationException("not a Lanlevan effects channel");
            }
        }

        public State Read()
        {
            for (;;)
            {
                var q = _view.ReadInt32(AtSequence);
                Thread.MemoryBarrier();
                var state = new State(
                    _view.ReadInt64(AtHandle), _view.ReadInt32(AtWidth), _view.ReadInt32(AtHeight),
                    _view.ReadInt32(AtGeneration), _view.ReadInt32(AtStop) != 0);
                Thread.MemoryBarrier();
                // An odd q means a publish was in flight, and a changed sequence means one
                // finished during the reads; either way the loop yields and reads again. The stop
                // flag is taken in the same snapshot.
                if ((q & 1) == 0 && _view.ReadInt32(AtSequence) == q) return state;
                Thread.Yield();
            }
        }

        public void Dispose() { _view.Dispose(); _file.Dispose(); }
    }
}
