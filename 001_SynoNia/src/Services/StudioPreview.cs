using System.IO.MemoryMappedFiles;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorsaLor.Gpu;
using SynoNia.Core.Studio;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SynoNia.Services;

/// <summary>
/// The engine's picture on the Studio page: the texture it shares as <see cref="ReadyMessage.PreviewName"/>,
/// opened by name, and copied into <see cref="Bitmap"/> whenever the frame number in <c>&lt;name&gt;-frame</c> moves on.
/// </summary>
public sealed class StudioPreview : IDisposable
{
    private readonly GpuDevice _gpu = GpuDevice.Create(priority: false);
    private readonly ID3D11Texture2D _tex;
    private readonly IDXGIKeyedMutex _mutex;
    private readonly MemoryMappedFile _frameFile;
    private readonly MemoryMappedViewAccessor _frameView;
    private long _frame = -1;

    public WriteableBitmap Bitmap { get; }

    public StudioPreview(ReadyMessage r)
    {
        _tex = _gpu.Device.OpenSharedResourceByName<ID3D11Texture2D>(r.PreviewName,
            Vortice.Direct3D11.SharedResourceFlags.Read | Vortice.Direct3D11.SharedResourceFlags.Write);
        _mutex = _tex.QueryInterface<IDXGIKeyedMutex>();
        _frameFile = MemoryMappedFile.OpenExisting(r.PreviewName + "-frame", MemoryMappedFileRights.Read);
        _frameView = _frameFile.CreateViewAccessor(0, 8, MemoryMappedFileAccess.Read);
        Bitmap = new WriteableBitmap(r.Width, r.Height, 96, 96, PixelFormats.Bgra32, null);
    }

    /// <summary>Copies the newest frame in, if there is a new one; while the engine is drawing it, the next call tries again.</summary>
    public void Next()
    {
        var frame = _frameView.ReadInt64(0);
        // Key 0 is the one the engine publishes on; holding it makes the engine skip that frame.
        if (frame == _frame || !KeyedMutex.TryAcquire(_mutex, 0, 0)) return;
        byte[] bytes; int w, h;
        try { bytes = Readback.Bgra(_gpu, _tex, out w, out h); }
        finally { _mutex.ReleaseSync(0); }
        _frame = frame;
        Bitmap.WritePixels(new Int32Rect(0, 0, w, h), bytes, w * 4, 0);
    }

    public void Dispose()
    {
        _frameView.Dispose();
        _frameFile.Dispose();
        _mutex.Dispose();
        _tex.Dispose();
        _gpu.Dispose();
    }
}
