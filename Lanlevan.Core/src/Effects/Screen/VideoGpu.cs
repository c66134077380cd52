/*
 * Owns the one Media Foundation DXGI device manager that video decoding shares. On first read of
 * Manager it creates a hardware Direct3D 11 device with video support, makes it multithread
 * protected as Media Foundation requires, creates the manager with MFCreateDXGIDeviceManager and
 * hands it the device with ResetDevice. Any failure leaves Manager null, which means the CPU path.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace Lanlevan.Core.Effects.Screen;

/// <summary>The GPU that videos decode on, shared by every video.</summary>
internal static class VideoGpu
{
    [DllImport("mfplat.dll")] private static extern int MFCreateDXGIDeviceManager(out uint resetToken, out nint manager);

    private static readonly Lazy<object?> Shared = new(Create);

    /// <summary>
    /// The shared IMFDXGIDeviceManager, as the object MF_SOURCE_READER_D3D_MANAGER takes; null when
    /// no device could be made, and then videos decode on the CPU.
    /// </summary>
    public static object? Manager => Shared.Value;

    private static unsafe object? Create()
    {
        nint manager = 0;
        try
        {
            // The manager keeps its own reference to the device, so this one is released here.
            using ID3D11Device device = D3D11.D3D11CreateDevice(DriverType.Hardware,
                DeviceCreationFlags.VideoSupport | DeviceCreationFlags.BgraSupport);
            using (var multithread = device.QueryInterface<ID3D11Multithread>())
            {
                multithread.SetMultithreadProtected(true);
            }

            Marshal.ThrowExceptionForHR(MFCreateDXGIDeviceManager(out uint token, out manager));
            // IMFDXGIDeviceManager::ResetDevice is slot 7.
            var reset = (delegate* unmanaged<nint, nint, uint, int>)(*(void***)manager)[7];
            Marshal.ThrowExceptionForHR(reset(manager, device.NativePointer, token));
            return Marshal.GetObjectForIUnknown(manager);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // The runtime wrapper holds its own reference.
            if (manager != 0) Marshal.Release(manager);
        }
    }
}
