using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SharpGen.Runtime;

namespace LorsaLor.Gpu;

/// <summary>
/// The preview, shared out of process: a canvas-size texture created with
/// an NT shared handle and a keyed mutex, opened by name, plus a small
/// memory-mapped file holding the number of the last published frame.
/// Publishing tries the mutex without waiting; a busy frame is skipped.
/// </summary>
public sealed class PreviewShare : IDisposable
{
    readonly Compositor _comp;
    readonly ID3D11Texture2D _tex;
    readonly ID3D11RenderTargetView _target;
    readonly IDXGIKeyedMutex _mutex;
    readonly IntPtr _handle;
    readonly MemoryMappedFile _frameFile;
    readonly MemoryMappedViewAccessor _frameView;
    readonly int _w, _h;

    public long Published { get; private set; }
    public long Skipped { get; private set; }
    public string Name { get; }

    [DllImport("kernel32")]
    private static extern bool CloseHandle(nint h);

    public PreviewShare(GpuDevice gpu, Compositor comp, string name, int width, int height)
    {
        _comp = comp;
        _w = width;
        _h = height;
        Name = name;
        _tex = gpu.Device.CreateTexture2D(new Texture2DDescription(
            Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
            BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default,
            CpuAccessFlags.None, 1, 0,
            ResourceOptionFlags.SharedNTHandle | ResourceOptionFlags.SharedKeyedMutex));
        _target = gpu.Device.CreateRenderTargetView(_tex);
        _mutex = _tex.QueryInterface<IDXGIKeyedMutex>();
        using var res1 = _tex.QueryInterface<IDXGIResource1>();
        _handle = res1.CreateSharedHandle(null,
            Vortice.DXGI.SharedResourceFlags.Write | Vortice.DXGI.SharedResourceFlags.Read, name);

        // Eight bytes hold the number of the last published frame as a long at offset 0. Readers
        // find it by the share name plus "-frame".
        _frameFile = MemoryMappedFile.CreateNew(name + "-frame", 8);
        _frameView = _frameFile.CreateViewAccessor();
    }

    public void Publish(long frame)
    {
        // A zero timeout never blocks the render loop. While a reader holds key 0, that frame is
        // skipped.
        if (!KeyedMutex.TryAcquire(_mutex, 0, 0)) { Skipped++; return; }
        try
        {
            _comp.DrawTexture(_comp.CanvasView, _target, _w, _h);
        }
        finally
        {
            // Released on key 0, the same key it was acquired on, even if drawing throws.
            _mutex.ReleaseSync(0);
        }
        // The number is written only after the mutex is released, so a reader never sees a number
        // ahead of the texture.
        _frameView.Write(0, frame);
        Published++;
    }

    public void Dispose()
    {
        _frameView.Dispose();
        _frameFile.Dispose();
        // The NT handle is a kernel handle and is closed by itself, apart from the COM objects.
        if (_handle != IntPtr.Zero) CloseHandle(_handle);
        _mutex.Dispose();
        _target.Dispose();
        _tex.Dispose();
    }
}
