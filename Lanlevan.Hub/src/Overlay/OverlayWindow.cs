/*
 * One widget page over the desktop: a borderless, click-through, never-activated popup that shows
 * a WebView2 composition controller from the shared OverlayBrowser. The page is drawn into a
 * DirectComposition visual bound to the window; an effect group on that visual carries the
 * opacity. The window is a plain Win32 one (default window procedure), created on the stage's
 * thread, whose dispatcher pumps its messages. Hiding from capture uses the window display
 * affinity that leaves a window out of screen captures.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Vortice.DirectComposition;

namespace Lanlevan.Hub.Overlay;

internal sealed class OverlayWindow : IDisposable
{
    private const string ClassName = "LanlevanOverlay";

    private readonly nint _window;
    private readonly IDCompositionDevice _device;
    private readonly IDCompositionTarget _target;
    private readonly IDCompositionVisual _visual;
    private readonly IDCompositionEffectGroup _look;
    private readonly CoreWebView2CompositionController _controller;
    private bool _visible;

    private OverlayWindow(nint window, IDCompositionDevice device, IDCompositionTarget target, IDCompositionVisual visual,
        IDCompositionEffectGroup look, CoreWebView2CompositionController controller)
    {
        _window = window;
        _device = device;
        _target = target;
        _visual = visual;
        _look = look;
        _controller = controller;
    }

    /// <summary>The page last asked for, as given to <see cref="Navigate"/>.</summary>
    public string? Url { get; private set; }

    /// <summary>
    /// Makes the window (hidden, 1×1 until placed), binds a visual to it and opens a page view on
    /// that visual with a transparent background.
    /// </summary>
    public static async Task<OverlayWindow> CreateAsync(OverlayBrowser browser, bool topmost)
    {
        Register();
        var window = Native.CreateWindowEx(
            Native.WsExNoRedirectionBitmap | Native.WsExLayered | Native.WsExTransparent | Native.WsExToolWindow
            | Native.WsExNoActivate | (topmost ? Native.WsExTopmost : 0),
            ClassName, "Lanlevan overlay", Native.WsPopup, 0, 0, 1, 1, 0, 0, Native.GetModuleHandle(null), 0);
        if (window == 0) throw new COMException("The overlay window could not be made.", Marshal.GetHRForLastWin32Error());
        // A layered window shows nothing until it has attributes; full alpha leaves the look to
        // the effect group.
        Native.SetLayeredWindowAttributes(window, 0, 255, Native.LwaAlpha);

        IDCompositionTarget? target = null;
        IDCompositionVisual? visual = null;
        IDCompositionEffectGroup? look = null;
        try
        {
            target = browser.Composition.CreateTargetForHwnd(window, true);
            visual = browser.Composition.CreateVisual();
            look = browser.Composition.CreateEffectGroup();
            visual.SetEffect(look);
            target.SetRoot(visual);

            var controller = await browser.Environment.CreateCoreWebView2CompositionControllerAsync(window);
            controller.RootVisualTarget = Marshal.GetObjectForIUnknown(visual.NativePointer);
            controller.DefaultBackgroundColor = Color.Transparent;
            browser.Composition.Commit();
            return new OverlayWindow(window, browser.Composition, target, visual, look, controller);
        }
        catch
        {
            look?.Dispose();
            visual?.Dispose();
            target?.Dispose();
            Native.DestroyWindow(window);
            throw;
        }
    }

    /// <summary>Moves and sizes the window (desktop pixels), and the page with it.</summary>
    public void Place(int left, int top, int width, int height)
    {
        Native.SetWindowPos(_window, 0, left, top, width, height, Native.SwpNoZOrder | Native.SwpNoActivate);
        _controller.Bounds = new Rectangle(0, 0, width, height);
    }

    /// <summary>Opacity and zoom, both in percent.</summary>
    public void SetLook(int opacityPercent, int zoomPercent)
    {
        _look.SetOpacity(Math.Clamp(opacityPercent, 0, 100) / 100f);
        _device.Commit();
        _controller.ZoomFactor = zoomPercent / 100.0;
    }

    /// <summary>Leaves the window out of screen captures and recordings (or lets them see it again).</summary>
    public void SetHiddenFromCapture(bool hidden) =>
        Native.SetWindowDisplayAffinity(_window, hidden ? Native.WdaExcludeFromCapture : Native.WdaNone);

    public void Navigate(string url)
    {
        Url = url;
        _controller.CoreWebView2.Navigate(url);
    }

    public void SetVisible(bool visible)
    {
        _visible = visible;
        Native.ShowWindow(_window, visible ? Native.SwShowNoActivate : Native.SwHide);
        _controller.IsVisible = visible;
    }

    /// <summary>Puts a shown window back on top of other topmost windows.</summary>
    public void Raise()
    {
        if (!_visible) return;
        Native.SetWindowPos(_window, Native.HwndTopmost, 0, 0, 0, 0,
            Native.SwpNoMove | Native.SwpNoSize | Native.SwpNoActivate);
    }

    public void Dispose()
    {
        _controller.Close();
        _look.Dispose();
        _visual.Dispose();
        _target.Dispose();
        Native.DestroyWindow(_window);
    }

    private static bool _registered;

    /// <summary>The window class, registered once per process.</summary>
    private static void Register()
    {
        if (_registered) return;
        var wc = new Native.WndClassEx
        {
            Size = (uint)Marshal.SizeOf<Native.WndClassEx>(),
            WndProc = Marshal.GetFunctionPointerForDelegate(Native.DefProc),
            Instance = Native.GetModuleHandle(null),
            ClassName = ClassName,
        };
        if (Native.RegisterClassEx(ref wc) == 0 && Marshal.GetLastWin32Error() != Native.ErrorClassAlreadyExists)
            throw new COMException("The overlay window class could not be registered.", Marshal.GetHRForLastWin32Error());
        _registered = true;
    }

    private static class Native
    {
        public const int WsPopup = unchecked((int)0x80000000);
        public const int WsExTopmost = 0x8, WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExLayered = 0x80000,
            WsExNoRedirectionBitmap = 0x200000, WsExNoActivate = 0x8000000;
        public const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoZOrder = 0x4, SwpNoActivate = 0x10;
        public const int SwHide = 0, SwShowNoActivate = 4;
        public const uint LwaAlpha = 2;
        public const uint WdaNone = 0, WdaExcludeFromCapture = 0x11;
        public const int ErrorClassAlreadyExists = 1410;
        public static readonly nint HwndTopmost = -1;

        public delegate nint WndProcDelegate(nint window, uint message, nint wParam, nint lParam);
        /// <summary>Kept in a static field so the marshalled pointer stays valid.</summary>
        public static readonly WndProcDelegate DefProc = DefWindowProc;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WndClassEx
        {
            public uint Size, Style;
            public nint WndProc;
            public int ClassExtra, WindowExtra;
            public nint Instance, Icon, Cursor, Background;
            public string? MenuName;
            public string ClassName;
            public nint SmallIcon;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ushort RegisterClassEx(ref WndClassEx wndClass);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateWindowEx(int exStyle, string className, string? windowName, int style,
            int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);
        [DllImport("user32.dll")] public static extern bool DestroyWindow(nint window);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] public static extern bool ShowWindow(nint window, int command);
        [DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(nint window, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    }
}
