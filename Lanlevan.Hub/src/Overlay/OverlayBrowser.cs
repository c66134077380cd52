/*
 * Creates one hardware Direct3D 11 device, a DirectComposition device on top of it and one
 * WebView2 environment with the given user data folder, then exposes the composition device and
 * the environment. StartAsync is the only way to build an instance, and it disposes whatever it
 * made if any step fails. Measure adds up the private memory of the environment's processes and
 * their processor time since the previous call.
 */
using System.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectComposition;
using Vortice.DXGI;

namespace Lanlevan.Hub.Overlay;

// One engine for every window: the environment is created once and every
// window's composition controller is created from it.
internal sealed class OverlayBrowser : IDisposable
{
    public CoreWebView2Environment Environment { get; private set; } = null!;
    public IDCompositionDevice Composition { get; private set; } = null!;

    public static async Task<OverlayBrowser> StartAsync(string dataFolder)
    {
        OverlayBrowser browser = new();

        try
        {
            // Asks only for feature level 11_0, and CheckError turns a failed creation into an
            // exception for the catch below.
            D3D11.D3D11CreateDevice(
                null, DriverType.Hardware,
                DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_0],
                out browser._device,
                out browser._context).CheckError();

            // DCompositionCreateDevice takes the device's DXGI interface, not the Direct3D device
            // itself.
            browser._dxgi = browser._device.QueryInterface<IDXGIDevice>();
            browser.Composition = DComp.DCompositionCreateDevice<IDCompositionDevice>(browser._dxgi);

            // Pages may play sound without a user gesture, and keep running at
            // full rate even where Windows would count them as hidden.
            browser.Environment = await CoreWebView2Environment.CreateAsync(
                null, dataFolder, new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments =
                        "--autoplay-policy=no-user-gesture-required " +
                        "--disable-features=CalculateNativeWinOcclusion " +
                        "--disable-background-timer-throttling",
                });

            return browser;
        }
        catch
        {
            // Dispose uses null-conditionals, so objects that were never created are skipped.
            browser.Dispose();
            throw;
        }
    }

    // Every process of the environment: its private memory, and the processor
    // time it used since the last call as a share of all cores.
    private readonly Dictionary<int, TimeSpan> _lastCpu = [];
    /// <summary>
    /// Stays default until the first Measure call, which therefore reports zero percent and only
    /// records baselines.
    /// </summary>
    private DateTime _lastCpuAt;

    public (long Bytes, double Cpu) Measure()
    {
        long bytes = 0;
        TimeSpan total = TimeSpan.Zero;
        DateTime now = DateTime.UtcNow;
        Dictionary<int, TimeSpan> seen = [];

        foreach (var info in Environment.GetProcessInfos())
        {
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById(info.ProcessId);
                TimeSpan cpu = process.TotalProcessorTime;

                bytes += process.PrivateMemorySize64;
                // A process not seen before gets zero from GetValueOrDefault, so its whole
                // processor time since it started counts in this sample.
                total += cpu - _lastCpu.GetValueOrDefault(info.ProcessId);
                seen[info.ProcessId] = cpu;
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception)
            {
                // Exited since it was listed.
            }
        }

        double seconds = (now - _lastCpuAt).TotalSeconds;
        // For example, 2 s of processor time in a 5 s interval on 8 cores gives 2 / 5 / 8 × 100 =
        // 5 percent.
        double percent = _lastCpuAt == default || seconds <= 0
            ? 0
            : total.TotalSeconds / seconds / System.Environment.ProcessorCount * 100;

        // Forgotten wholesale, so only the processes seen this time are kept.
        _lastCpu.Clear();
        foreach (var (id, time) in seen) _lastCpu[id] = time;
        _lastCpuAt = now;

        return (bytes, percent);
    }

    ID3D11Device _device = null!;
    ID3D11DeviceContext _context = null!;
    IDXGIDevice _dxgi = null!;

    public void Dispose()
    {
        // Released in the reverse of creation order: composition, DXGI, context, then device.
        Composition?.Dispose();
        _dxgi?.Dispose();
        _context?.Dispose();
        _device?.Dispose();
    }
}
