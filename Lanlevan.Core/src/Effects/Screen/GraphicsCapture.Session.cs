/*
 * The working half of GraphicsCapture: the constructor that builds the capture chain, TryTake that
 * hands out the newest frame, and the Close and Release helpers Dispose uses. The constructor
 * wraps the DXGI device as a WinRT Direct3D device, makes the capture item for the window or
 * monitor through IGraphicsCaptureItemInterop, creates a free-threaded frame pool of Buffers BGRA8
 * surfaces at the item's size, and starts a session on it. Borderless capture is asked for once
 * per process under AccessGate, and the optional session settings are applied only where this
 * Windows has the interface.
 */
using System.Runtime.InteropServices;

namespace Lanlevan.Core.Effects.Screen;

public sealed partial class GraphicsCapture
{
    /// <summary>GraphicsCaptureAccessKind.Borderless and AppCapabilityAccessStatus.Allowed.</summary>
    private const int Borderless = 0, Allowed = 4;
    /// <summary>AsyncStatus.Started and AsyncStatus.Completed.</summary>
    private const int Started = 0, Completed = 1;

    /// <summary>
    /// Builds the device, item, pool and session for a window (<paramref name="monitor"/> false)
    /// or a monitor, and starts capturing. On any failure what was made so far is released and the
    /// exception goes on to the caller.
    /// </summary>
    private unsafe GraphicsCapture(nint dxgiDevice, nint target, bool monitor)
    {
        AskBorderless();
        nint inspectable = 0, interop = 0, statics = 0, option;
        try
        {
            Check(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out inspectable));
            Check(Query(inspectable, IidDirect3DDevice, out _device));

            // IGraphicsCaptureItemInterop: CreateForWindow is slot 3, CreateForMonitor slot 4.
            interop = Factory("Windows.Graphics.Capture.GraphicsCaptureItem", IidItemInterop);
            Guid iid = IidItem;
            nint item;
            Check(((delegate* unmanaged<nint, nint, Guid*, nint*, int>)Slot(interop, monitor ? 4 : 3))(interop, target, &iid, &item));
            _item = item;
            // IGraphicsCaptureItem.get_Size.
            SizeInt32 size;
            Check(((delegate* unmanaged<nint, SizeInt32*, int>)Slot(item, 7))(item, &size));

            // Free-threaded, so frames are taken on whatever thread renders, with no dispatcher.
            statics = Factory("Windows.Graphics.Capture.Direct3D11CaptureFramePool", IidPoolStatics2);
            nint pool;
            Check(((delegate* unmanaged<nint, nint, int, int, SizeInt32, nint*, int>)Slot(statics, 6))(statics, _device, Bgra8, Buffers, size, &pool));
            _pool = pool;
            _poolSize = size;

            // IDirect3D11CaptureFramePool.CreateCaptureSession.
            nint session;
            Check(((delegate* unmanaged<nint, nint, nint*, int>)Slot(pool, 10))(pool, item, &session));
            _session = session;

            // Each optional setting is its interface's put_ method (slot 7), skipped where this
            // Windows lacks the interface. The real pointer is drawn over the overlay anyway, so
            // a captured one would show twice.
            if (Query(session, IidSession2, out option) >= 0)
            {
                try { Check(((delegate* unmanaged<nint, byte, int>)Slot(option, 7))(option, 0)); } finally { Release(option); }
            }
            // The yellow border goes only where borderless capture was granted.
            if (BorderlessAllowed == true && Query(session, IidSession3, out option) >= 0)
            {
                try { Check(((delegate* unmanaged<nint, byte, int>)Slot(option, 7))(option, 0)); } finally { Release(option); }
            }
            // A frame for every screen update, rather than being held to the default pace.
            if (Query(session, IidSession5, out option) >= 0)
            {
                try { Check(((delegate* unmanaged<nint, long, int>)Slot(option, 7))(option, TimeSpan.FromMilliseconds(1).Ticks)); } finally { Release(option); }
            }

            // IGraphicsCaptureSession.StartCapture.
            Check(((delegate* unmanaged<nint, int>)Slot(session, 6))(session));
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            Release(statics); Release(interop); Release(inspectable);
        }
    }

    /// <summary>
    /// Hands the newest frame's texture (a raw ID3D11Texture2D pointer, valid only during the
    /// call) to <paramref name="use"/>; older waiting frames are dropped. False when no frame has
    /// arrived since the last take. When the captured content changed size the pool is recreated
    /// at the new size after the frame is used, and <see cref="Size"/> follows it.
    /// </summary>
    internal unsafe bool TryTake(Action<nint> use)
    {
        nint frame = 0;
        for (;;)
        {
            // IDirect3D11CaptureFramePool.TryGetNextFrame gives null once the pool is empty.
            nint next = 0;
            Check(((delegate* unmanaged<nint, nint*, int>)Slot(_pool, 7))(_pool, &next));
            if (next == 0) break;
            Close(frame);
            frame = next;
            Delivered++;
        }
        if (frame == 0) return false;

        nint surface = 0, access = 0, texture = 0;
        try
        {
            // IDirect3D11CaptureFrame: get_Surface is slot 6, get_ContentSize slot 8.
            SizeInt32 content;
            Check(((delegate* unmanaged<nint, SizeInt32*, int>)Slot(frame, 8))(frame, &content));
            Check(((delegate* unmanaged<nint, nint*, int>)Slot(frame, 6))(frame, &surface));
            Check(Query(surface, IidDxgiAccess, out access));
            // IDirect3DDxgiInterfaceAccess.GetInterface.
            Guid iid = IidTexture2D;
            Check(((delegate* unmanaged<nint, Guid*, nint*, int>)Slot(access, 3))(access, &iid, &texture));
            use(texture);

            if (content.Width != _poolSize.Width || content.Height != _poolSize.Height)
            {
                // IDirect3D11CaptureFramePool.Recreate.
                Check(((delegate* unmanaged<nint, nint, int, int, SizeInt32, int>)Slot(_pool, 6))(_pool, _device, Bgra8, Buffers, content));
                _poolSize = content;
            }
            return true;
        }
        finally
        {
            Release(texture); Release(access); Release(surface); Close(frame);
        }
    }

    /// <summary>
    /// Asks once per process whether capture may go without the border, and records the answer
    /// in <see cref="BorderlessAllowed"/>. Any failure, such as a Windows without the request,
    /// counts as not allowed.
    /// </summary>
    private static unsafe void AskBorderless()
    {
        lock (AccessGate)
        {
            if (BorderlessAllowed is not null) return;
            nint statics = 0, operation = 0, info = 0;
            try
            {
                // IGraphicsCaptureAccessStatics.RequestAccessAsync.
                statics = Factory("Windows.Graphics.Capture.GraphicsCaptureAccess", IidAccessStatics);
                nint pending;
                Check(((delegate* unmanaged<nint, int, nint*, int>)Slot(statics, 6))(statics, Borderless, &pending));
                operation = pending;
                Check(Query(operation, IidAsyncInfo, out info));
                // IAsyncInfo.get_Status, polled until the operation leaves Started.
                int status;
                for (;;)
                {
                    Check(((delegate* unmanaged<nint, int*, int>)Slot(info, 7))(info, &status));
                    if (status != Started) break;
                    Thread.Sleep(5);
                }
                // IAsyncOperation<AppCapabilityAccessStatus>.GetResults.
                int access = 0;
                if (status == Completed) Check(((delegate* unmanaged<nint, int*, int>)Slot(operation, 8))(operation, &access));
                BorderlessAllowed = status == Completed && access == Allowed;
            }
            catch (Exception)
            {
                BorderlessAllowed = false;
            }
            finally
            {
                Release(info); Release(operation); Release(statics);
            }
        }
    }

    /// <summary>IUnknown::QueryInterface; the caller owns the returned pointer.</summary>
    private static unsafe int Query(nint instance, Guid iid, out nint result)
    {
        nint found = 0;
        int hr = ((delegate* unmanaged<nint, Guid*, nint*, int>)Slot(instance, 0))(instance, &iid, &found);
        result = found;
        return hr;
    }

    /// <summary>IClosable.Close, then the pointer's own reference is released. Zero is ignored.</summary>
    private static unsafe void Close(nint instance)
    {
        if (instance == 0) return;
        if (Query(instance, IidClosable, out var closable) >= 0)
        {
            ((delegate* unmanaged<nint, int>)Slot(closable, 6))(closable);
            Release(closable);
        }
        Release(instance);
    }

    /// <summary>IUnknown::Release. Zero is ignored.</summary>
    private static unsafe void Release(nint instance)
    {
        if (instance == 0) return;
        ((delegate* unmanaged<nint, uint>)Slot(instance, 2))(instance);
    }
}
