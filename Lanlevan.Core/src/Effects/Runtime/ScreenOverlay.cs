/*
 * The screen side of the effects: one topmost, click-through layer over a monitor, drawn with
 * Direct3D 11 on a thread of its own while any look is showing. Each ScreenLook is compiled after
 * ScreenLook.Header and drawn as a full-screen triangle, blended premultiplied over the looks
 * before it, with Amount following its ramp in and, once it is stopped, its ramp out. Looks that
 * read the screen get the monitor from GraphicsCapture (the layer itself is left out of capture, so
 * it never sees itself), frozen or mipmapped where the look asks; a media look gets its
 * MediaSource's frames. The finished layer goes to OBS through ScreenMirror when its endpoint is
 * open. The window keeps per-pixel alpha by extending the DWM frame over it, so no
 * DirectComposition is needed. The thread closes the layer when the last look has gone.
 */
using System.Runtime.InteropServices;
using Lanlevan.Core.Effects.Screen;
using Lanlevan.Core.Logging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Lanlevan.Core.Effects.Runtime;

/// <summary>A layer of looks over one monitor.</summary>
internal sealed class ScreenOverlay
{
    /// <summary>The monitor it covers, by index.</summary>
    public int Monitor { get; }
    private readonly AppLog _log;
    private readonly Lock _gate = new();
    private readonly List<Shown> _shown = [];
    private bool _closed;

    /// <summary>One look on the layer, with what the render thread made for it.</summary>
    private sealed class Shown(ScreenLook look, Action? ended, ScreenLook? fallback) : IDisposable
    {
        /// <summary>The look drawn; its fallback takes its place where the screen cannot be captured.</summary>
        public ScreenLook Look = look;
        public readonly ScreenLook? Fallback = fallback;
        public readonly Action? Ended = ended;
        public readonly DateTime Start = DateTime.UtcNow;
        public readonly float Seed = Random.Shared.NextSingle();
        public DateTime? Stopping;
        public ID3D11PixelShader? Shader;
        public bool Broken;
        /// <summary>The frozen frame or the media's frame, when the look has one.</summary>
        public ID3D11Texture2D? Texture;
        public ID3D11ShaderResourceView? View;
        public ScreenOverlay? Owner;
        public void Dispose() { lock (Owner!._gate) Stopping ??= DateTime.UtcNow; }
        public void Free() { View?.Dispose(); Texture?.Dispose(); Shader?.Dispose(); }
    }

    /// <summary>A layer over monitor <paramref name="monitor"/> (the first when there is no such one); drawn from <see cref="Start"/>.</summary>
    public ScreenOverlay(int monitor, AppLog log)
    {
        Monitor = monitor;
        _log = log;
    }

    /// <summary>Starts drawing, once the first look is on, so the layer never closes before it.</summary>
    public void Start() => new Thread(Run) { IsBackground = true, Name = "Lanlevan screen effects" }.Start();

    /// <summary>
    /// Puts a look on the layer until the handle is disposed, then ramps it out and calls
    /// <paramref name="ended"/>. <paramref name="fallback"/> is drawn instead when the look needs
    /// the screen and it cannot be captured. Null when the layer has already closed.
    /// </summary>
    public IDisposable? Show(ScreenLook look, Action? ended = null, ScreenLook? fallback = null)
    {
        lock (_gate)
        {
            if (_closed) return null;
            var shown = new Shown(look, ended, fallback) { Owner = this };
            _shown.Add(shown);
            return shown;
        }
    }

    // ───────────────────────────── Windows ─────────────────────────────

    private const string Vertex = """
        struct V { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
        V main(uint id : SV_VertexID)
        {
            V v;
            v.uv = float2((id << 1) & 2, id & 2);
            v.pos = float4(v.uv * float2(2, -2) + float2(-1, 1), 0, 1);
            return v;
        }
        """;

    [StructLayout(LayoutKind.Sequential)] internal struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public int Size; public Rect Area, Work; public uint Flags; }
    [StructLayout(LayoutKind.Sequential)] private struct Margins { public int Left, Right, Top, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct Msg { public nint Hwnd; public int Message; public nint WParam, LParam; public uint Time; public int X, Y; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public int Size, Style; public nint Proc; public int ClassExtra, WindowExtra; public nint Instance, Icon, Cursor, Background;
        public string? Menu; public string Name; public nint SmallIcon;
    }
    private delegate bool MonitorProc(nint monitor, nint dc, nint rect, nint data);
    private delegate nint WindowProc(nint hwnd, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorProc proc, nint data);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WindowClass wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowExW(int exStyle, string cls, string title, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint hwnd, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int show);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll")] private static extern bool PeekMessageW(out Msg msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Msg msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref Msg msg);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
    private static extern int D3DCompile(byte[] source, nint size, string? name, nint defines, nint include,
        string entry, string target, uint flags, uint effectFlags, out nint code, out nint errors);

    private const string ClassName = "LanlevanEffectLayer";
    private static readonly WindowProc Proc = DefWindowProcW;
    private static bool _registered;

    /// <summary>Every monitor's handle and rectangle, in the order Windows lists them.</summary>
    internal static List<(nint Handle, Rect Area)> Monitors()
    {
        var list = new List<(nint, Rect)>();
        EnumDisplayMonitors(0, 0, (m, _, _, _) =>
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfoW(m, ref info)) list.Add((m, info.Area));
            return true;
        }, 0);
        return list;
    }

    /// <summary>HLSL text compiled to bytecode; throws with the compiler's words when it fails.</summary>
    private static byte[] Compile(string hlsl, string target)
    {
        var source = System.Text.Encoding.UTF8.GetBytes(hlsl);
        var hr = D3DCompile(source, source.Length, null, 0, 0, "main", target, 1u << 15, 0, out var code, out var errors);
        using var error = errors != 0 ? new Blob(errors) : null;
        if (hr < 0) throw new InvalidOperationException("shader: " + (error?.AsString() ?? $"0x{hr:X8}"));
        using var blob = new Blob(code);
        return blob.AsBytes();
    }

    private nint MakeWindow(Rect area)
    {
        var instance = GetModuleHandleW(null);
        if (!_registered)
        {
            var wc = new WindowClass { Size = Marshal.SizeOf<WindowClass>(), Proc = Marshal.GetFunctionPointerForDelegate(Proc), Instance = instance, Name = ClassName };
            RegisterClassExW(ref wc);
            _registered = true;
        }
        // Topmost, click-through, never active, not in the taskbar; WS_POPUP.
        const int exStyle = 0x8 | 0x20 | 0x80000 | 0x80 | 0x8000000;
        var hwnd = CreateWindowExW(exStyle, ClassName, "Lanlevan Effects", 0x80000000,
            area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top, 0, 0, instance, 0);
        if (hwnd == 0) throw new InvalidOperationException($"no window ({Marshal.GetLastWin32Error()})");
        SetLayeredWindowAttributes(hwnd, 0, 255, 2);
        // The whole client area as DWM frame: its alpha is what shows through.
        var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        DwmExtendFrameIntoClientArea(hwnd, ref margins);
        // WDA_EXCLUDEFROMCAPTURE, so the capture under it sees the game and not this layer.
        SetWindowDisplayAffinity(hwnd, 0x11);
        ShowWindow(hwnd, 4);
        return hwnd;
    }

    private void Run()
    {
        Interlocked.Increment(ref _running);
        nint hwnd = 0;
        GraphicsCapture? capture = null;
        ScreenMirror.Feed? feed = null;
        var resources = new List<IDisposable>();
        ID3D11Texture2D? live = null;
        ID3D11ShaderResourceView? liveView = null;
        try
        {
            // Physical pixels, whatever the app's own DPI setting.
            SetThreadDpiAwarenessContext(-4);
            var monitors = Monitors();
            var (monitor, area) = Monitor >= 0 && Monitor < monitors.Count ? monitors[Monitor] : monitors.First();
            int width = area.Right - area.Left, height = area.Bottom - area.Top;
            hwnd = MakeWindow(area);

            var device = D3D11.D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0]);
            resources.Add(device);
            var context = device.ImmediateContext;
            resources.Add(context);
            var dxgi = device.QueryInterface<IDXGIDevice>();
            resources.Add(dxgi);
            using (var adapter = dxgi.GetAdapter())
            using (var factory = adapter.GetParent<IDXGIFactory2>())
            {
                // A blit-model swap chain: DWM honours its alpha over the extended frame.
                var chain = factory.CreateSwapChainForHwnd(device, hwnd, new SwapChainDescription1(
                    (uint)width, (uint)height, Format.B8G8R8A8_UNorm, false, Usage.RenderTargetOutput, 1,
                    Scaling.Stretch, SwapEffect.Discard, AlphaMode.Unspecified, SwapChainFlags.None), null, null);
                resources.Insert(0, chain);
            }
            var swap = (IDXGISwapChain1)resources[0];
            var back = swap.GetBuffer<ID3D11Texture2D>(0);
            resources.Add(back);
            var target = device.CreateRenderTargetView(back, null);
            resources.Add(target);
            var vertex = device.CreateVertexShader(Compile(Vertex, "vs_5_0"), null);
            resources.Add(vertex);
            var sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);
            resources.Add(sampler);
            var blend = device.CreateBlendState(new BlendDescription(Blend.One, Blend.InverseSourceAlpha));
            resources.Add(blend);
            var frame = device.CreateBuffer(48, BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);
            resources.Add(frame);
            var constants = new float[12];
            var captureFailed = false;

            for (;;)
            {
                while (PeekMessageW(out var msg, 0, 0, 0, 1)) { TranslateMessage(ref msg); DispatchMessageW(ref msg); }

                var now = DateTime.UtcNow;
                List<Shown> shown, gone;
                lock (_gate)
                {
                    gone = _shown.Where(s => s.Stopping is { } at && (now - at).TotalSeconds >= s.Look.RampOut).ToList();
                    _shown.RemoveAll(gone.Contains);
                    if (_shown.Count == 0) _closed = true;
                    shown = _shown.ToList();
                }
                foreach (var s in gone) { s.Free(); s.Ended?.Invoke(); }
                if (shown.Count == 0) break;

                // The screen under the layer, for the looks that read it.
                if (capture is null && !captureFailed && shown.Any(s => s.Look.Captures))
                {
                    try { capture = GraphicsCapture.ForMonitor(dxgi.NativePointer, monitor); }
                    catch (Exception e) { captureFailed = true; _log.Warn("Screen capture is not available here: " + e.Message); }
                }
                var fresh = capture is not null && capture.TryTake(texture =>
                {
                    var size = capture.Size;
                    if (live is null || live.Description.Width != (uint)size.Width || live.Description.Height != (uint)size.Height)
                    {
                        liveView?.Dispose(); live?.Dispose();
                        live = device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)size.Width, (uint)size.Height,
                            1, 0, BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, 1, 0,
                            ResourceOptionFlags.GenerateMips));
                        liveView = device.CreateShaderResourceView(live, null);
                    }
                    Marshal.AddRef(texture);
                    using var source = new ID3D11Texture2D(texture);
                    context.CopySubresourceRegion(live, 0, 0, 0, 0, source, 0, null);
                });
                if (fresh && shown.Any(s => s.Look.Mips)) context.GenerateMips(liveView!);

                context.ClearRenderTargetView(target, new Color4(0, 0, 0, 0));
                context.OMSetRenderTargets(target, null);
                context.RSSetViewport(0, 0, width, height, 0, 1);
                context.OMSetBlendState(blend);
                context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
                context.VSSetShader(vertex);
                context.PSSetSampler(0, sampler);
                context.PSSetConstantBuffer(0, frame);

                foreach (var s in shown)
                {
                    if (captureFailed && s.Look.Captures && s.Fallback is { } fallback && s.Look != fallback) { s.Look = fallback; s.Shader?.Dispose(); s.Shader = null; }
                    var look = s.Look;
                    if (s.Broken) continue;
                    if (s.Shader is null)
                    {
                        try { s.Shader = device.CreatePixelShader(Compile(ScreenLook.Header + look.Pixel, "ps_5_0"), null); }
                        catch (Exception e) { s.Broken = true; _log.Warn("A screen effect could not be drawn: " + e.Message); continue; }
                    }
                    ID3D11ShaderResourceView? view = null;
                    if (look.Media is { } media)
                    {
                        if (media.TakeFrame() is { } picture)
                        {
                            if (s.Texture is null)
                            {
                                s.Texture = device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)media.Width, (uint)media.Height,
                                    1, 1, BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
                                s.View = device.CreateShaderResourceView(s.Texture, null);
                            }
                            if (picture.Pixels.Length == media.Width * media.Height * 4)
                                context.UpdateSubresource(picture.Pixels, s.Texture, 0, (uint)media.Width * 4, 0, null);
                            media.Return(picture);
                        }
                        view = s.View;
                    }
                    else if (look.Captures && live is not null)
                    {
                        if (look.Freeze && s.Texture is null)
                        {
                            s.Texture = device.CreateTexture2D(live.Description);
                            context.CopyResource(s.Texture, live);
                            s.View = device.CreateShaderResourceView(s.Texture, null);
                        }
                        view = look.Freeze ? s.View : liveView;
                    }
                    if ((look.Captures || look.Media is not null) && view is null) continue;

                    var t = (now - s.Start).TotalSeconds;
                    var amount = look.RampIn > 0 ? Math.Min(1, t / look.RampIn) : 1;
                    if (s.Stopping is { } stop)
                        amount = Math.Min(amount, look.RampOut > 0 ? 1 - (now - stop).TotalSeconds / look.RampOut : 0);
                    constants[0] = width; constants[1] = height; constants[2] = (float)t; constants[3] = s.Seed;
                    constants[4] = look.P0; constants[5] = look.P1; constants[6] = look.P2; constants[7] = look.P3;
                    constants[8] = (float)Math.Clamp(amount, 0, 1);
                    var mapped = context.Map(frame, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
                    Marshal.Copy(constants, 0, mapped.DataPointer, constants.Length);
                    context.Unmap(frame);
                    context.PSSetShader(s.Shader);
                    context.PSSetShaderResource(0, view!);
                    context.Draw(3, 0);
                }

                // The layer to OBS, before Present: a discarded back buffer is gone after it.
                if (feed is null && ScreenMirror.Active) feed = ScreenMirror.Claim(device, context);
                feed?.Push(back, width, height);
                if (swap.Present(1).Failure) throw new InvalidOperationException("the graphics device was lost");
            }
        }
        catch (Exception e)
        {
            _log.Warn("The screen effects layer stopped: " + e.Message);
        }
        finally
        {
            List<Shown> left;
            lock (_gate) { _closed = true; left = _shown.ToList(); _shown.Clear(); }
            foreach (var s in left) { s.Free(); s.Ended?.Invoke(); }
            feed?.Dispose();
            capture?.Dispose();
            liveView?.Dispose(); live?.Dispose();
            for (var i = resources.Count - 1; i >= 0; i--) resources[i].Dispose();
            if (hwnd != 0) DestroyWindow(hwnd);
            Interlocked.Decrement(ref _running);
        }
    }

    /// <summary>Layers whose thread is drawing now, over any monitor.</summary>
    private static int _running;

    /// <summary>Whether a screen effect is on screen now, so other topmost windows stay below it.</summary>
    public static bool AnyRunning => Volatile.Read(ref _running) > 0;
}
