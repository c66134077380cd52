/*
 * Extends Window with ShowDrawnAsync, which the caller awaits in place of Show; the task finishes
 * once the window is uncovered. It forces the native handle into being so the cloak is on before
 * Show, shows the window plainly when DWM refuses the cloak, and lifts the cloak in a finally
 * block.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Lanlevan.Core.Ui;

// Show a window only once its first frame is drawn, so it appears whole rather than being
// painted into view. The window is cloaked before it is shown and uncloaked once
// ContentRendered has fired, the dispatcher has drained and DWM has composed - or after
// three seconds at most. Where the cloak cannot be set, the window is shown at once.
public static class WindowReveal
{
    // DWMWA_CLOAK: a value of 1 hides the window until it is set back to 0.
    private const int DwmwaCloak = 13;

    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing; Cloak tests it against zero.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        nint window, int attribute, ref int value, int size);

    // Blocks until the next composition: the frame that first draws the content is the
    // frame the uncloak must come after.
    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    private static readonly TimeSpan AtMost = TimeSpan.FromSeconds(3);

    public static async Task ShowDrawnAsync(this Window window)
    {
        // Creates the native window without showing it, so the attribute is set before the first
        // paint.
        var handle = new WindowInteropHelper(window).EnsureHandle();
        if (!Cloak(handle, true))
        {
            window.Show();
            return;
        }
        try
        {
            var rendered = new TaskCompletionSource();
            // Subscribed before Show, so the first ContentRendered cannot be missed.
            window.ContentRendered += (_, _) => rendered.TrySetResult();
            window.Show();
            // Whichever ends first; after the timeout Drawn keeps running unobserved.
            await Task.WhenAny(Drawn(), Task.Delay(AtMost));

            async Task Drawn()
            {
                await rendered.Task;
                // A no-op at ContextIdle on the window's dispatcher, so the work queued
                // ahead of it, rendering included, has run.
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                // Flushed twice on a thread of its own: a flush can wake at the
                // composition the first one already claimed.
                await Task.Run(() => { DwmFlush(); DwmFlush(); });
            }
        }
        finally
        {
            // Runs after any wait, faulted ones included, so the window is uncovered; the result
            // is not checked.
            Cloak(handle, false);
        }
    }

    // Sets or clears the cloak; false when DWM refused it.
    private static bool Cloak(nint window, bool on)
    {
        int value = on ? 1 : 0;
        // Success is S_OK, which is zero; any other HRESULT counts as refused.
        return DwmSetWindowAttribute(window, DwmwaCloak, ref value, sizeof(int)) == 0;
    }
}
