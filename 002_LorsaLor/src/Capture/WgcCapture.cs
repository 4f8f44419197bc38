using System.Diagnostics;
using System.Runtime.InteropServices;
using LorsaLor.Gpu;
using LorsaLor.Sources;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace LorsaLor.Capture;

/// <summary>
/// One Windows.Graphics.Capture session over a window, a monitor or a composition visual. Each Tick
/// takes the newest frame Windows has delivered and copies it into a texture of its own, so it is drawn
/// like any other source and keeps showing the last frame while nothing new comes.
/// </summary>
public sealed class WgcCapture : IStudioSource
{
    private const DirectXPixelFormat PixelFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;
    private static readonly Guid ItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid ItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid SessionWithBorder = new("F2CDD966-22AE-5EA1-9596-3A289344C3BE"); // IGraphicsCaptureSession3
    private static readonly Guid DxgiAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");   // IDirect3DDxgiInterfaceAccess

    private readonly GpuDevice _gpu;
    private readonly GraphicsCaptureItem _item;
    private readonly IDirect3DDevice _device;
    private readonly Direct3D11CaptureFramePool _pool;
    private readonly GraphicsCaptureSession _session;
    private readonly Stopwatch _sinceFrame = Stopwatch.StartNew();
    private SizeInt32 _poolSize;
    private ID3D11Texture2D? _tex;

    /// <summary>The newest frame; null until the first one has come.</summary>
    public ID3D11ShaderResourceView View { get; private set; } = null!;
    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>Frames Windows has delivered so far, taken or skipped.</summary>
    public long Frames { get; private set; }
    /// <summary>The window or monitor went away; this capture will give nothing more.</summary>
    public bool Closed { get; private set; }
    /// <summary>The age of the frame shown now (since the start, before the first one).</summary>
    public TimeSpan SinceLastFrame => _sinceFrame.Elapsed;

    public static WgcCapture ForWindow(GpuDevice gpu, nint hwnd, bool cursor = false) => new(gpu, CreateItem(hwnd, monitor: false), cursor: cursor);

    public static WgcCapture ForMonitor(GpuDevice gpu, nint monitor, bool cursor) => new(gpu, CreateItem(monitor, monitor: true), cursor: cursor);

    /// <param name="useBorder">false asks Windows to leave out the border it draws around what is captured, where it allows that.</param>
    public WgcCapture(GpuDevice gpu, GraphicsCaptureItem item, bool useBorder = true, bool cursor = false)
    {
        _gpu = gpu;
        _item = item;
        _device = CreateDevice(gpu);
        _poolSize = item.Size;
        // Free-threaded, so frames arrive without a dispatcher on this thread; two buffers let
        // Windows draw the next frame while one is being copied.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, PixelFormat, 2, _poolSize);
        _session = _pool.CreateCaptureSession(item);
        _session.IsCursorCaptureEnabled = cursor;
        if (!useBorder) TurnOffBorder(_session);
        item.Closed += OnClosed;
        _session.StartCapture();
    }

    private void OnClosed(GraphicsCaptureItem sender, object args) => Closed = true;

    public void Tick(long frame)
    {
        // Every frame waiting is counted, and only the newest is copied.
        Direct3D11CaptureFrame? newest = null;
        while (_pool.TryGetNextFrame() is { } next)
        {
            newest?.Dispose();
            newest = next;
            Frames++;
        }
        if (newest is null) return;
        SizeInt32 size;
        using (newest)
        {
            _sinceFrame.Restart();
            size = newest.ContentSize;
            if (size.Width <= 0 || size.Height <= 0) return;
            Copy(newest.Surface, size);
        }
        // A window that changed size gets a pool of its new size, from the next frame on.
        if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
        {
            _poolSize = size;
            _pool.Recreate(_device, PixelFormat, 2, size);
        }
    }

    /// <summary>Copies the frame's content, at most its size, into this capture's own texture.</summary>
    private void Copy(IDirect3DSurface surface, SizeInt32 size)
    {
        using var frame = Texture(surface);
        var desc = frame.Description;
        int w = Math.Min(size.Width, (int)desc.Width), h = Math.Min(size.Height, (int)desc.Height);
        if (_tex is null || w != Width || h != Height)
        {
            View?.Dispose();
            _tex?.Dispose();
            _tex = _gpu.Device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1, BindFlags.ShaderResource));
            View = _gpu.Device.CreateShaderResourceView(_tex);
            Width = w;
            Height = h;
        }
        _gpu.Context.CopySubresourceRegion(_tex, 0, 0, 0, 0, frame, 0, new Vortice.Mathematics.Box(0, 0, 0, w, h, 1));
    }

    /// <summary>The Direct3D texture behind a WinRT surface.</summary>
    private static unsafe ID3D11Texture2D Texture(IDirect3DSurface surface)
    {
        var unknown = ((IWinRTObject)surface).NativeObject.ThisPtr;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in DxgiAccess, out var access));
        try
        {
            var iid = typeof(ID3D11Texture2D).GUID;
            nint tex;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(void***)access)[3])(access, &iid, &tex));
            return new ID3D11Texture2D(tex);
        }
        finally { Marshal.Release(access); }
    }

    /// <summary>A capture item for a window or a monitor, through IGraphicsCaptureItemInterop.</summary>
    private static unsafe GraphicsCaptureItem CreateItem(nint handle, bool monitor)
    {
        using var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(factory.ThisPtr, in ItemInterop, out var interop));
        try
        {
            var iid = ItemIid;
            nint item;
            // CreateForWindow is slot 3, CreateForMonitor slot 4.
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(void***)interop)[monitor ? 4 : 3])(interop, handle, &iid, &item));
            try { return GraphicsCaptureItem.FromAbi(item); }
            finally { Marshal.Release(item); }
        }
        finally { Marshal.Release(interop); }
    }

    /// <summary>The studio's device, as the WinRT device the frame pool draws with.</summary>
    private static IDirect3DDevice CreateDevice(GpuDevice gpu)
    {
        using var dxgi = gpu.Device.QueryInterface<IDXGIDevice>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var inspectable));
        try { return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable); }
        finally { Marshal.Release(inspectable); }
    }

    /// <summary>
    /// IsBorderRequired = false, through IGraphicsCaptureSession3 (Windows 11); a Windows that lacks it
    /// keeps its border.
    /// </summary>
    private static unsafe void TurnOffBorder(GraphicsCaptureSession session)
    {
        if (Marshal.QueryInterface(((IWinRTObject)session).NativeObject.ThisPtr, in SessionWithBorder, out var session3) != 0) return;
        try { ((delegate* unmanaged[Stdcall]<nint, byte, int>)(*(void***)session3)[7])(session3, 0); } // put_IsBorderRequired
        finally { Marshal.Release(session3); }
    }

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    public void Dispose()
    {
        _item.Closed -= OnClosed;
        _session.Dispose();
        _pool.Dispose();
        View?.Dispose();
        _tex?.Dispose();
        (_device as IDisposable)?.Dispose();
    }
}
