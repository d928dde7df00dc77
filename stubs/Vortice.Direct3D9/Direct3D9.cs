// Stand-in for Vortice.Direct3D9 (the package is not served here): the Direct3D 9Ex calls the
// studio preview makes, each a call into d3d9.dll's COM interfaces through their vtable slots.
using System.Runtime.InteropServices;

namespace Vortice.Direct3D9;

public enum DeviceType { Hardware = 1 }

[Flags]
public enum CreateFlags
{
    FpuPreserve = 0x2,
    Multithreaded = 0x4,
    HardwareVertexProcessing = 0x40,
}

public enum SwapEffect { Discard = 1 }

public enum PresentInterval { Default = 0 }

[Flags]
public enum Usage { RenderTarget = 0x1 }

public enum Format { A8R8G8B8 = 21 }

public enum Pool { Default = 0 }

/// <summary>D3DPRESENT_PARAMETERS, in its native layout.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct PresentParameters
{
    private uint _backBufferWidth;
    private uint _backBufferHeight;
    private Format _backBufferFormat;
    private uint _backBufferCount;
    private int _multiSampleType;
    private uint _multiSampleQuality;
    public SwapEffect SwapEffect;
    public nint DeviceWindowHandle;
    private int _windowed;
    private int _enableAutoDepthStencil;
    private Format _autoDepthStencilFormat;
    private uint _flags;
    private uint _fullScreenRefreshRateInHz;
    public PresentInterval PresentationInterval;

    public bool Windowed { readonly get => _windowed != 0; set => _windowed = value ? 1 : 0; }
}

/// <summary>A COM object held by its interface pointer; Dispose releases it.</summary>
public abstract unsafe class ComObject : IDisposable
{
    protected ComObject(nint pointer) => NativePointer = pointer;

    public nint NativePointer { get; private set; }

    /// <summary>The function in this interface's vtable slot.</summary>
    protected void* Slot(int index) => (*(void***)NativePointer)[index];

    protected static void Check(int hresult)
    {
        if (hresult < 0) Marshal.ThrowExceptionForHR(hresult);
    }

    public void Dispose()
    {
        if (NativePointer == 0) return;
        ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(2))(NativePointer);
        NativePointer = 0;
    }
}

public static unsafe class D3D9
{
    const uint SdkVersion = 32;

    [DllImport("d3d9.dll")]
    private static extern int Direct3DCreate9Ex(uint sdkVersion, out nint direct3D);

    public static IDirect3D9Ex Direct3DCreate9Ex()
    {
        int hr = Direct3DCreate9Ex(SdkVersion, out var pointer);
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        return new IDirect3D9Ex(pointer);
    }
}

public sealed unsafe class IDirect3D9Ex : ComObject
{
    internal IDirect3D9Ex(nint pointer) : base(pointer) { }

    /// <summary>IDirect3D9Ex::CreateDeviceEx, slot 20; windowed, so no full-screen display mode.</summary>
    public IDirect3DDevice9Ex CreateDeviceEx(int adapter, DeviceType deviceType, nint focusWindow, CreateFlags flags, PresentParameters presentParameters)
    {
        nint device;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, DeviceType, nint, CreateFlags, PresentParameters*, void*, nint*, int>)Slot(20))(
            NativePointer, (uint)adapter, deviceType, focusWindow, flags, &presentParameters, null, &device));
        return new IDirect3DDevice9Ex(device);
    }
}

public sealed unsafe class IDirect3DDevice9Ex : ComObject
{
    internal IDirect3DDevice9Ex(nint pointer) : base(pointer) { }

    /// <summary>
    /// IDirect3DDevice9::CreateTexture, slot 23. A non-zero shared handle opens the texture shared
    /// under it; a zero one gets the handle of a new shared texture.
    /// </summary>
    public IDirect3DTexture9 CreateTexture(uint width, uint height, uint levels, Usage usage, Format format, Pool pool, ref nint sharedHandle)
    {
        nint texture;
        fixed (nint* shared = &sharedHandle)
        {
            Check(((delegate* unmanaged[Stdcall]<nint, uint, uint, uint, Usage, Format, Pool, nint*, nint*, int>)Slot(23))(
                NativePointer, width, height, levels, usage, format, pool, &texture, shared));
        }
        return new IDirect3DTexture9(texture);
    }
}

public sealed unsafe class IDirect3DTexture9 : ComObject
{
    internal IDirect3DTexture9(nint pointer) : base(pointer) { }

    /// <summary>IDirect3DTexture9::GetSurfaceLevel, slot 18.</summary>
    public IDirect3DSurface9 GetSurfaceLevel(int level)
    {
        nint surface;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(18))(NativePointer, (uint)level, &surface));
        return new IDirect3DSurface9(surface);
    }
}

public sealed class IDirect3DSurface9 : ComObject
{
    internal IDirect3DSurface9(nint pointer) : base(pointer) { }
}
