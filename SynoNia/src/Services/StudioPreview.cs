using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D9;
using Vortice.DXGI;
using Format = Vortice.DXGI.Format;
using Format9 = Vortice.Direct3D9.Format;
using PresentParameters = Vortice.Direct3D9.PresentParameters;
using QueryType = Vortice.Direct3D11.QueryType;
using SharedResourceFlags = Vortice.Direct3D11.SharedResourceFlags;
using SwapEffect = Vortice.Direct3D9.SwapEffect;
using Usage9 = Vortice.Direct3D9.Usage;

namespace SynoNia.Services;

/// <summary>
/// The preview of Studio's output. Studio shares its composite texture under a name; this opens
/// that texture, copies it into one of its own that is shared onward into a D3D9Ex surface, and
/// hands that surface to a WPF D3DImage.
///
/// A frame is copied only when Studio's frame counter has moved.
/// </summary>
public sealed partial class StudioPreview : IDisposable
{
    private readonly ID3D11Device1 _device;
    private readonly ID3D11DeviceContext _ctx;
    private readonly ID3D11Texture2D _shared;   // Studio's
    private readonly IDXGIKeyedMutex _mutex;
    private readonly ID3D11Texture2D _local;    // our own copy, shared onward to D3D9
    private readonly ID3D11Query _done;         // when that copy has finished
    private readonly IDirect3D9Ex _d3d9;
    private readonly IDirect3DDevice9Ex _device9;
    private readonly IDirect3DTexture9 _texture9;
    private readonly IDirect3DSurface9 _surface9;
    private readonly MemoryMappedFile _frameFile;
    private readonly MemoryMappedViewAccessor _frameView;
    private long _lastFrame = -1;

    public int Width { get; }
    public int Height { get; }
    public string Name { get; }

    public D3DImage Image { get; } = new();

    public StudioPreview(string name, int width, int height)
    {
        Name = name;
        Width = width;
        Height = height;

        try
        {
            // BgraSupport is needed because the local texture is B8G8R8A8, the layout the D3D9 side
            // opens as A8R8G8B8.
            D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out ID3D11Device device, out _, out _ctx).CheckError();
            // OpenSharedResourceByName is only on ID3D11Device1; the interface obtained here keeps its
            // own reference, so the base device can be released.
            _device = device.QueryInterface<ID3D11Device1>();
            device.Dispose();

            // Studio's texture. A keyed mutex is how it is handed over.
            _shared = _device.OpenSharedResourceByName<ID3D11Texture2D>(name, SharedResourceFlags.Read | SharedResourceFlags.Write);
            _mutex = _shared.QueryInterface<IDXGIKeyedMutex>();

            // One of our own, to copy from GPU to GPU with.
            _local = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0), Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget, MiscFlags = ResourceOptionFlags.Shared,
            });
            // An event query, signalled once the GPU has run everything queued before it; TryUpdate
            // waits on it after each copy.
            _done = _device.CreateQuery(new(QueryType.Event));

            // ...shared onward, to D3D9.
            using var res = _local.QueryInterface<IDXGIResource>();
            // The D3D9 texture below opens this same memory, so width, height and pixel layout must
            // agree on both sides.
            var shared = res.SharedHandle;

            _d3d9 = D3D9.Direct3DCreate9Ex();
            // A D3D9 device needs a window even if it never presents, so the desktop window stands in.
            var present = new PresentParameters
            {
                Windowed = true, SwapEffect = SwapEffect.Discard, DeviceWindowHandle = GetDesktopWindow(),
                PresentationInterval = PresentInterval.Default,
            };
            // The D3D9Ex is never asked to draw - only to hold this surface for the WPF D3DImage.
            _device9 = _d3d9.CreateDeviceEx(0, DeviceType.Hardware, IntPtr.Zero, CreateFlags.FpuPreserve | CreateFlags.Multithreaded | CreateFlags.HardwareVertexProcessing, present);

            // Passing a non-zero handle by ref opens the existing D3D11 texture instead of allocating
            // a new one.
            _texture9 = _device9.CreateTexture((uint)width, (uint)height, 1, Usage9.RenderTarget, Format9.A8R8G8B8, Pool.Default, ref shared);
            _surface9 = _texture9.GetSurfaceLevel(0);

            // The counter lives in the first 8 bytes of a mapping named after the texture plus
            // "-frame".
            _frameFile = MemoryMappedFile.OpenExisting(name + "-frame");
            _frameView = _frameFile.CreateViewAccessor(0, 8, MemoryMappedFileAccess.Read);

            Attach();
        }
        catch
        {
            // A step that fails, such as Studio not having shared its texture or frame mapping yet,
            // leaves nothing made so far behind.
            _frameView?.Dispose(); _frameFile?.Dispose(); _surface9?.Dispose(); _texture9?.Dispose(); _device9?.Dispose(); _d3d9?.Dispose();
            _done?.Dispose(); _local?.Dispose(); _mutex?.Dispose(); _shared?.Dispose(); _ctx?.Dispose(); _device?.Dispose();
            throw;
        }

        void OnAvailable(object _, DependencyPropertyChangedEventArgs e)
        {
            // After the front buffer comes back the surface is set again, and the counter is reset
            // so the next call copies even if Studio's frame has not moved.
            if ((bool)e.NewValue) { Attach(); _lastFrame = -1; }
        }
        Image.IsFrontBufferAvailableChanged += OnAvailable;
    }

    private void Attach()
    {
        Image.Lock();
        Image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _surface9.NativePointer);
        Image.Unlock();
    }

    /// <summary>
    /// Copies the current frame onto the surface, if there is a new one and the WPF device is
    /// able to show it. Returns whether it did (so the caller need not dirty the image otherwise).
    /// </summary>
    public bool TryUpdate()
    {
        var f = _frameView.ReadInt64(0);
        if (f == _lastFrame || !Image.IsFrontBufferAvailable) return false;
        // If Studio holds the texture, _lastFrame is left alone, so the next call retries the same
        // frame.
        if (!TryAcquire(_mutex, 0, 4)) return false;
        _lastFrame = f;
        // Released in finally with key 0 even if the copy throws, so Studio is never locked out.
        try { _ctx.CopyResource(_local, _shared); }
        finally { _mutex.ReleaseSync(0); }

        // The other device does not wait on this one's queue - a draw there may not see this copy otherwise.
        _ctx.End(_done);
        while (!_ctx.IsDataAvailable(_done)) Thread.SpinWait(50);

        Image.Lock();
        Image.AddDirtyRect(new Int32Rect(0, 0, Width, Height));
        Image.Unlock();
        return true;
    }

    public void Dispose()
    {
        // The image lets go of the surface before it is released; a failure here must not stop the
        // releases below.
        try { Image.Lock(); Image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero); Image.Unlock(); } catch { }
        _frameView.Dispose(); _frameFile.Dispose();
        // D3D9 objects go first, since they open the D3D11 texture released on the next line.
        _surface9.Dispose(); _texture9.Dispose(); _device9.Dispose(); _d3d9.Dispose();
        _done.Dispose(); _local.Dispose(); _mutex.Dispose(); _shared.Dispose(); _ctx.Dispose(); _device.Dispose();
    }

    /// <summary>
    /// Takes the keyed mutex within the wait. Only S_OK means it is held: a timeout (WAIT_TIMEOUT)
    /// or an abandoned mutex is a success code too, which the wrapper's AcquireSync does not pass
    /// on, so IDXGIKeyedMutex::AcquireSync (vtable slot 8) is called directly.
    /// </summary>
    private static unsafe bool TryAcquire(IDXGIKeyedMutex mutex, ulong key, uint milliseconds)
    {
        var acquire = (delegate* unmanaged[Stdcall]<nint, ulong, uint, int>)(*(void***)mutex.NativePointer)[8];
        return acquire(mutex.NativePointer, key, milliseconds) == 0;
    }

    [DllImport("user32")] private static extern nint GetDesktopWindow();
}
