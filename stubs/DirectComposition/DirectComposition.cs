/*
 * Stand-in for the Vortice.DirectComposition package (no registry serves it): DComp's
 * DCompositionCreateDevice and the device, target, visual and effect-group interfaces, only the
 * members OverlayBrowser and OverlayWindow call. Each wrapper holds one raw COM pointer from
 * dcomp.dll and calls its methods by vtable slot, as dcomp.h orders them (an overloaded method
 * takes two slots, the animation form first). Dispose releases the pointer; an HRESULT below zero
 * becomes an exception.
 */
using System.Runtime.InteropServices;
using Vortice.DXGI;

namespace Vortice.DirectComposition;

/// <summary>The DirectComposition entry point.</summary>
public static class DComp
{
    private static readonly Guid IidDevice = new("C37EA93A-E7AA-450D-B16F-9746CB0407F3");

    [DllImport("dcomp.dll")]
    private static extern int DCompositionCreateDevice(nint dxgiDevice, in Guid iid, out nint device);

    /// <summary>A composition device that renders with the given DXGI device.</summary>
    public static T DCompositionCreateDevice<T>(IDXGIDevice dxgiDevice) where T : IDCompositionDevice
    {
        DCompObject.Check(DCompositionCreateDevice(dxgiDevice.NativePointer, IidDevice, out var device));
        return (T)new IDCompositionDevice(device);
    }
}

/// <summary>One owned COM pointer and the vtable helpers the interfaces share.</summary>
public abstract class DCompObject(nint nativePointer) : IDisposable
{
    /// <summary>The interface pointer; zero once disposed.</summary>
    public nint NativePointer { get; private set; } = nativePointer;

    internal unsafe void* Slot(int index) => (*(void***)NativePointer)[index];

    internal static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    public unsafe void Dispose()
    {
        if (NativePointer == 0) return;
        // IUnknown::Release.
        ((delegate* unmanaged<nint, uint>)Slot(2))(NativePointer);
        NativePointer = 0;
        GC.SuppressFinalize(this);
    }
}

/// <summary>IDCompositionDevice: makes targets, visuals and effects, and commits their changes.</summary>
public class IDCompositionDevice(nint nativePointer) : DCompObject(nativePointer)
{
    /// <summary>Sends every change made since the last commit to the compositor (slot 3).</summary>
    public unsafe void Commit() => Check(((delegate* unmanaged<nint, int>)Slot(3))(NativePointer));

    /// <summary>A target that shows a visual tree in the window (slot 6).</summary>
    public unsafe IDCompositionTarget CreateTargetForHwnd(nint window, bool topmost)
    {
        nint target;
        Check(((delegate* unmanaged<nint, nint, int, nint*, int>)Slot(6))(NativePointer, window, topmost ? 1 : 0, &target));
        return new(target);
    }

    /// <summary>An empty visual (slot 7).</summary>
    public unsafe IDCompositionVisual CreateVisual()
    {
        nint visual;
        Check(((delegate* unmanaged<nint, nint*, int>)Slot(7))(NativePointer, &visual));
        return new(visual);
    }

    /// <summary>An effect group, which carries opacity for a visual (slot 23).</summary>
    public unsafe IDCompositionEffectGroup CreateEffectGroup()
    {
        nint group;
        Check(((delegate* unmanaged<nint, nint*, int>)Slot(23))(NativePointer, &group));
        return new(group);
    }
}

/// <summary>IDCompositionTarget: binds a visual tree to a window.</summary>
public sealed class IDCompositionTarget(nint nativePointer) : DCompObject(nativePointer)
{
    /// <summary>The visual at the root of the window's tree (slot 3).</summary>
    public unsafe void SetRoot(IDCompositionVisual visual) =>
        Check(((delegate* unmanaged<nint, nint, int>)Slot(3))(NativePointer, visual.NativePointer));
}

/// <summary>IDCompositionVisual: one node of a composition tree.</summary>
public sealed class IDCompositionVisual(nint nativePointer) : DCompObject(nativePointer)
{
    /// <summary>The effect applied to this visual and its children (slot 10).</summary>
    public unsafe void SetEffect(IDCompositionEffectGroup effect) =>
        Check(((delegate* unmanaged<nint, nint, int>)Slot(10))(NativePointer, effect.NativePointer));
}

/// <summary>IDCompositionEffectGroup: opacity (and a 3D transform) for a visual.</summary>
public sealed class IDCompositionEffectGroup(nint nativePointer) : DCompObject(nativePointer)
{
    /// <summary>Opacity from 0 to 1; the float form of SetOpacity (slot 4).</summary>
    public unsafe void SetOpacity(float opacity) =>
        Check(((delegate* unmanaged<nint, float, int>)Slot(4))(NativePointer, opacity));
}
