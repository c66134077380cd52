/*
 * Runs a standalone presenter for the Hub's shared frame. Run takes an argument carrying a reader
 * name, the Hub's process id and a starting size, opens the frame through ScreenMirror.Reader, and
 * passes everything to Show. Show registers two window classes, creates an owner popup and an
 * off-screen render window, then builds a Direct3D 11 device and a flip-model swap chain for that
 * window. A single loop drains window messages, polls the reader's state every 250 ms, and reopens
 * the shared texture whenever its generation changes. It copies each frame under its keyed mutex
 * into a private texture and presents that texture. On stop, Hub exit or error, nested finally
 * blocks release the GPU objects and both windows.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using Lanlevan.Core.Effects.Screen;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Lanlevan.Hub.Overlay;

/// <summary>
/// The live mirror of the desktop effects. It runs in a process of its own and opens the frame
/// texture that the Hub shares (<see cref="ScreenMirror"/>). Each new frame is copied into a
/// borderless, off-screen, click-through window and presented through a Direct3D swap chain.
///
/// <para>The interop is hand-written (<c>RegisterClassEx</c> / <c>CreateWindowEx</c>). Its window
/// function does default processing for every message.</para>
/// </summary>
internal static class EffectsMirrorWindow {
    /// <summary>
    /// The command-line switch; In expects it followed by '=' and four ';'-separated fields, which
    /// Run reads.
    /// </summary>
    public const string Argument = "--effects-mirror";
    public const string ClassName = "LanlevanEffectsMirror";

    public const string Title = "Lanlevan Effects";
    // The invisible popup that owns the mirror's render window.
    private const string OwnerClassName = "LanlevanEffectsMirrorOwner";
    /// <summary>
    /// Left edge used whenever the window is placed, at creation and on resize, so it sits
    /// off-screen; the top edge is always 0.
    /// </summary>
    private const int OffScreen = -28000;

    [DllImport("user32.dll", EntryPoint = "RegisterClassEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WndClassEx wndClass);

    [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string? windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", EntryPoint = "DefWindowProc", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(nint window);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        nint window, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", EntryPoint = "PeekMessage", CharSet = CharSet.Unicode)]
    private static extern bool PeekMessage(out Msg message, nint window, uint min, uint max, uint remove);

    [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
    private static extern bool TranslateMessage(in Msg message);

    [DllImport("user32.dll", EntryPoint = "DispatchMessage", CharSet = CharSet.Unicode)]
    private static extern nint DispatchMessage(in Msg message);

    [DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    /// <summary>
    /// Held in a static field so the delegate marshalled into both window classes stays reachable
    /// and is not collected while the windows still use it.
    /// </summary>
    private static readonly WndProc DefProc = DefWindowProc;

    private const int WsPopup = -2147483648;
    private const int WsVisible = 0x10000000;

    // WS_EX_NOACTIVATE: the mirror must never steal focus.
    private const int WsExNoActivate = 0x08000000;
    /// <summary>
    /// SetWindowPos flags: keep the current Z order and don't activate the window.
    /// </summary>
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    /// <summary>The argument's value, or null when the Hub was not started to be one. </summary>
    public static string? In(IEnumerable<string> args) {
        // Matching ignores case and takes only the first hit, so "--EFFECTS-MIRROR=a;1;2;3" yields
        // "a;1;2;3"; the switch without '=' never matches.
        var prefix = Argument + "=";
        var found = args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return found is null ? null : found[prefix.Length..];
    }

    /// <summary>
    /// Shows the window the reader's frames go into until the Hub asks it to stop or exits.
    /// The return value is the process's exit code.
    /// </summary>
    public static int Run(string value) {
        try {
            // For "name;4321;1920;1080" this gives reader "name", Hub process 4321 and a 1920x1080
            // start; a width of 8 becomes 16. Fewer than four fields, a non-number or a process id
            // with nothing running throws and is reported below.
            var parts = value.Split(';');
            string readerName = parts[0];
            var hub = Process.GetProcessById(int.Parse(parts[1]));
            int width = Math.Max(16, int.Parse(parts[2]));
            int height = Math.Max(16, int.Parse(parts[3]));

            using ScreenMirror.Reader reader = new(readerName);
            Show(reader, hub, width, height);
            return 0;

        } catch (Exception error) {
            // Any failure, including one thrown inside Show, ends with exit code 1 after one line
            // on standard error.
            System.Console.Error.WriteLine("stopped: " + error.Message);
            return 1;
        }
    }

    private static void Show(ScreenMirror.Reader reader, Process hub, int width, int height) {
        // Off-screen, and per-monitor DPI aware so the window is sized in device pixels.
        int horizontal = width;
        int vertical = height;
        SetThreadDpiAwarenessContext(-4);
        // Both classes and both windows use this executable's module handle.
        nint module = GetModuleHandle(null);
        Register(OwnerClassName, module);
        Register(ClassName, module);

        // The render window is owned by an invisible popup and never takes activation.
        nint owner = CreateWindowEx(0, OwnerClassName, null, WsPopup,
            0, 0, 0, 0, nint.Zero, nint.Zero, module, nint.Zero);
        nint window = CreateWindowEx(WsExNoActivate, ClassName, Title,
            unchecked(WsPopup | WsVisible), OffScreen, 0, horizontal, vertical, owner, nint.Zero, module, nint.Zero);
        // Only the render window is checked, because it is the one the swap chain is bound to.
        if (window == nint.Zero) {
            throw new InvalidOperationException($"could not create the window ({Marshal.GetLastWin32Error()})");
        }

        // BgraSupport goes with the B8G8R8A8 format used by the swap chain and both textures.
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_0],
            out ID3D11Device device, out ID3D11DeviceContext context).CheckError();
        try {
            using IDXGIDevice1 dxgi = device.QueryInterface<IDXGIDevice1>();
            using IDXGIAdapter adapter = dxgi.GetAdapter();
            using IDXGIFactory2 factory = adapter.GetParent<IDXGIFactory2>();

            // Two flip-discard buffers the size of the window; alpha is ignored, and Stretch
            // scales the buffer if the window and buffer sizes differ.
            SwapChainDescription1 description = new() {
                Width = (uint)horizontal,
                Height = (uint)vertical,
                Format = Format.B8G8R8A8_UNorm,
                BufferCount = 2,
                BufferUsage = Usage.RenderTargetOutput,
                SampleDescription = new SampleDescription(1, 0),
                SwapEffect = SwapEffect.FlipDiscard,
                AlphaMode = AlphaMode.Ignore,
                Scaling = Scaling.Stretch
            };
            IDXGISwapChain1 swap = factory.CreateSwapChainForHwnd(device, window, description);
            try {
                // last and lastTarget hold the private copy that every present draws from; shared
                // and mutex hold the Hub's texture and stay null until a handle is opened;
                // generation 0 means nothing has been opened yet.
                ID3D11Texture2D? last = null;
                ID3D11RenderTargetView? lastTarget = null;
                ID3D11Texture2D? shared = null;
                IDXGIKeyedMutex? mutex = null;
                int generation = 0;
                Image(ref last, ref lastTarget, device, context, horizontal, vertical);

                var clock = Stopwatch.StartNew();
                // MinValue makes the one-second check true on the first pass, so the cleared image
                // is presented at once.
                double lastPresent = double.MinValue;
                // Zero makes the first pass read the state.
                double checkedAt = 0;

                try {
                    while (true) {
                        // Remove value 1 takes the message off the queue; continue skips
                        // rendering, so all pending messages are handled before any frame work.
                        if (PeekMessage(out Msg message, nint.Zero, 0, 0, 1)) {
                            TranslateMessage(in message);
                            DispatchMessage(in message);
                            continue;
                        }

                        double now = clock.Elapsed.TotalMilliseconds;
                        if (now >= checkedAt) {
                            // The state is read at most every 250 ms: a read at 1000 ms puts the
                            // next one at 1250 ms or later.
                            checkedAt = now + 250;
                            ScreenMirror.State state = reader.Read();
                            // Returning runs the finally blocks, which release the texture and
                            // destroy both windows.
                            if (state.Stop || hub.HasExited) {
                                return;
                            }

                            // A new generation means a newly published frame texture.
                            if (state.Generation != generation) {
                                generation = state.Generation;
                                // The old texture is released even when the new handle is 0, which
                                // leaves the mutex null and sends the loop into its 30 ms wait.
                                ReleaseTexture(ref shared, ref mutex);
                                if (state.Handle != 0) {
                                    try {
                                        shared = device.OpenSharedResource<ID3D11Texture2D>((nint)state.Handle);
                                        mutex = shared.QueryInterface<IDXGIKeyedMutex>();

                                    } catch (Exception error) {
                                        // A failed open is not fatal: both references end up null
                                        // and the loop waits for the next generation.
                                        System.Console.Error.WriteLine("could not open the effects' frame: " + error.Message);
                                        ReleaseTexture(ref shared, ref mutex);
                                    }
                                }

                                // Only when the frame's size changed are the buffers and the window resized.
                                if (state.Width > 0 && state.Height > 0 &&
                                    (state.Width != horizontal || state.Height != vertical)) {
                                    horizontal = state.Width;
                                    vertical = state.Height;
                                    // Unbinds everything from the context before the swap chain's
                                    // buffers are resized.
                                    context.ClearState();
                                    swap.ResizeBuffers(2, (uint)horizontal, (uint)vertical, Format.B8G8R8A8_UNorm, SwapChainFlags.None);
                                    // Buffers, window and private texture all take the new size,
                                    // for example 1920x1080 to 2560x1440, and the cleared image is
                                    // presented so the new size shows before the next frame
                                    // arrives.
                                    SetWindowPos(window, nint.Zero, OffScreen, 0, horizontal, vertical, 0x0004 | 0x0010);
                                    Image(ref last, ref lastTarget, device, context, horizontal, vertical);
                                    compose(swap, context, last!, clock, ref lastPresent);
                                }
                            }
                        }

                        // The newest frame, every pass, when its keyed mutex can be taken.
                        if (mutex is not null && ScreenMirror.TryAcquire(mutex, 1, 16)) {
                            // The copy into last happens while the mutex is held; the mutex is
                            // released with key 0, not the key 1 it was taken with, before the
                            // present.
                            context.CopyResource(last!, shared!);
                            mutex.ReleaseSync(0);
                            compose(swap, context, last!, clock, ref lastPresent);

                        } else if (mutex is null) {
                            // Nothing to show yet.
                            Thread.Sleep(30);
                        }

                        // After a second without a present the last frame is presented again.
                        if (clock.Elapsed.TotalMilliseconds - lastPresent >= 1000) {
                            // Repeats the last image about once a second when no frame arrives: a
                            // last present at 5000 ms is repeated at 6000 ms.
                            compose(swap, context, last!, clock, ref lastPresent);
                        }
                    }

                } finally {
                    // The shared texture is released first, then the private view and texture,
                    // then the render window and finally its owner.
                    ReleaseTexture(ref shared, ref mutex);
                    lastTarget?.Dispose();
                    last?.Dispose();
                    DestroyWindow(window);
                    DestroyWindow(owner);
                }

            } finally {
                swap?.Dispose();
            }

        } finally {
            context?.Dispose();
            device?.Dispose();
        }
    }

    /// <summary>Recreates the texture the window is drawn from, cleared to transparent black.</summary>
    private static void Image(ref ID3D11Texture2D? last, ref ID3D11RenderTargetView? lastTarget,
        ID3D11Device device, ID3D11DeviceContext context, int width, int height) {
        // The old view and texture are disposed first, because the ref parameters replace both.
        lastTarget?.Dispose();
        last?.Dispose();

        Texture2DDescription description = new() {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        };
        // RenderTarget binding is needed for the clear below, and the format matches the swap
        // chain so CopyResource can move this texture into a back buffer.
        last = device.CreateTexture2D(in description);
        lastTarget = device.CreateRenderTargetView(last);
        context.ClearRenderTargetView(lastTarget, new Color4(0f, 0f, 0f, 0f));
    }

    private static void Register(string name, nint module) {
        WndClassEx @class = new() {
            cbSize = (uint)Marshal.SizeOf<WndClassEx>(),
            lpfnWndProc = DefProc,
            hInstance = module,
            lpszClassName = name,
        };
        // A zero atom means registration failed; the Win32 error code goes into the message.
        if (RegisterClassEx(ref @class) == 0) {
            throw new InvalidOperationException($"could not register {name} ({Marshal.GetLastWin32Error()})");
        }
    }

    /// <summary>The window's frame: copy the last frame into the back buffer, present.</summary>
    private static void compose(IDXGISwapChain1 swap, ID3D11DeviceContext context, ID3D11Texture2D last,
        Stopwatch clock, ref double lastPresent) {
        // With flip-discard, buffer 0 is the current back buffer. The reference is disposed at
        // once so no back-buffer reference outlives the call, which ResizeBuffers requires.
        using (ID3D11Texture2D target = swap.GetBuffer<ID3D11Texture2D>(0)) {
            context.CopyResource(target, last);
        }
        // No vsync wait.
        swap.Present(0, PresentFlags.None);
        // Every present records the time, which drives the one-second repeat in Show.
        lastPresent = clock.Elapsed.TotalMilliseconds;
    }

    private static void ReleaseTexture(ref ID3D11Texture2D? texture, ref IDXGIKeyedMutex? mutex) {
        // Nulling both makes repeated calls harmless, as when the finally block runs after a
        // generation change has already released them.
        mutex?.Dispose();
        texture?.Dispose();
        mutex = null;
        texture = null;
    }

    /// <summary>
    /// Sequential layout in native field order so RegisterClassEx can read it; Register fills
    /// cbSize from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx {
        public uint cbSize;
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;

        public string? lpszMenuName;

        public string lpszClassName;

        public nint hIconSm;
    }

    /// <summary>
    /// Filled by PeekMessage and passed unchanged to TranslateMessage and DispatchMessage.
    /// </summary>
    private struct Msg {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    /// <summary>
    /// Signature of the window function; DefProc binds it to DefWindowProc.
    /// </summary>
    private delegate nint WndProc(nint window, uint message, nint wParam, nint lParam);
}
