/*
 * The keyed-mutex acquire both ends of the mirror use. Vortice's AcquireSync returns nothing, so a
 * timeout cannot be told from success; TryAcquire calls IDXGIKeyedMutex::AcquireSync through its
 * vtable slot and reads the HRESULT itself.
 */
using Vortice.DXGI;

namespace Lanlevan.Core.Effects.Screen;

public static partial class ScreenMirror
{
    /// <summary>
    /// Acquires <paramref name="mutex"/> for <paramref name="key"/>, waiting at most
    /// <paramref name="milliseconds"/>. True only on S_OK; a timeout (WAIT_TIMEOUT, a success
    /// code), an abandoned mutex or a failure all give false, and then the mutex is not held.
    /// </summary>
    public static unsafe bool TryAcquire(IDXGIKeyedMutex mutex, ulong key, int milliseconds)
    {
        nint self = mutex.NativePointer;
        // IUnknown (0-2), IDXGIObject (3-6), IDXGIDeviceSubObject (7), then AcquireSync at 8.
        var acquire = (delegate* unmanaged<nint, ulong, uint, int>)(*(void***)self)[8];
        return acquire(self, key, (uint)milliseconds) == 0;
    }
}
