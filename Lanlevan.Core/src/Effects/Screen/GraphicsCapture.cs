/*
 * Holds one Windows.Graphics.Capture session for a window or a monitor as raw COM pointers,
 * created only through ForWindow or ForMonitor from a DXGI device and a handle. Runtime classes
 * are activated by name through Factory, and their methods are called by vtable index through
 * Slot. Every HRESULT goes through Check. The device, item, pool and session pointers belong to
 * the instance until Dispose closes and releases them.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace Lanlevan.Core.Effects.Screen;

/// <summary>A Windows.Graphics.Capture session for a window or a monitor.</summary>
/// <remarks>
/// The capture interfaces are reached through their activation factories and vtable slots rather
/// than through projected WinRT types.
/// </remarks>
public sealed partial class GraphicsCapture : IDisposable
{
    private const int Bgra8 = 87;
    private const int Buffers = 5;

    private static readonly Guid IidItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid IidItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IidPoolStatics2 = new("589B103F-6BBC-5DF5-A991-02E28B3B66D5");
    private static readonly Guid IidSession2 = new("2C39AE40-7D2E-5044-804E-8B6799D4CF9E");
    private static readonly Guid IidSession3 = new("F2CDD966-22AE-5EA1-9596-3A289344C3BE");
    private static readonly Guid IidSession5 = new("67C0EA62-1F85-5061-925A-239BE0AC09CB");
    private static readonly Guid IidClosable = new("30D5A829-7FA4-4026-83BB-D75BAE4EA99E");
    private static readonly Guid IidDirect3DDevice = new("A37624AB-8D5F-4650-9D3E-9EAE3D9BC670");
    private static readonly Guid IidDxgiAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    private static readonly Guid IidTexture2D = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
    private static readonly Guid IidAccessStatics = new("743ED370-06EC-5040-A58A-901F0F757095");
    private static readonly Guid IidAsyncInfo = new("00000036-0000-0000-C000-000000000046");
    private static readonly Lock AccessGate = new();

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, int length, out nint hstring);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(nint hstring);
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(nint activatableClassId, in Guid iid, out nint factory);
    [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>
    /// Raw COM pointers owned by this instance, where zero means none is held.
    /// </summary>
    private nint _device, _item, _pool, _session;
    private SizeInt32 _poolSize;

    /// <summary>Frames delivered since the session opened.</summary>
    public int Delivered { get; private set; }
    public SizeInt32 Size => _poolSize;

    /// <summary>Whether capture without a border is allowed; null until it has been tried.</summary>
    public static bool? BorderlessAllowed { get; private set; }

    internal static GraphicsCapture ForWindow(nint dxgiDevice, nint window) => new(dxgiDevice, window, false);
    internal static GraphicsCapture ForMonitor(nint dxgiDevice, nint monitor) => new(dxgiDevice, monitor, true);

    public void Dispose()
    {
        // The session is closed before the pool it reads from, and the item and device are
        // released last. Each field is zeroed right after, so the instance keeps no stale pointer.
        Close(_session); _session = 0; Close(_pool); _pool = 0;
        Release(_item); _item = 0; Release(_device); _device = 0;
    }

    // --- COM slot helpers: read the function pointer out of the vtable, never name the method -------

    private static unsafe void* Slot(nint instance, int index) => (*(void***)instance)[index];

    /// <summary>
    /// Creates an HSTRING for the class name and gets its activation factory for the given
    /// interface. The string is deleted in finally even when activation fails, and the caller owns
    /// the returned factory pointer.
    /// </summary>
    private static nint Factory(string runtimeClass, Guid iid)
    {
        Check(WindowsCreateString(runtimeClass, runtimeClass.Length, out var text));
        try
        {
            Check(RoGetActivationFactory(text, iid, out var factory));
            return factory;
        }
        finally
        {
            WindowsDeleteString(text);
        }
    }

    private static void Check(int hr)
    {
        // Negative HRESULTs are failures and become exceptions, while zero and positive success
        // codes pass.
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>
    /// Width then Height as two sequential ints, matching the WinRT SizeInt32 layout the capture
    /// API uses.
    /// </summary>
    public struct SizeInt32
    {
        public int Width;
        public int Height;
    }
}
