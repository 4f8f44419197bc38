/*
 * Copies a texture into a CPU-readable staging texture and packs its rows into a tight BGRA array,
 * which ToPng passes to a WIC PNG encoder. MeanDifference decodes two PNGs through WIC into the
 * same layout and averages their byte differences. Each WIC method makes and disposes its own
 * factory, so the methods share no state.
 */
using System.IO;
using Vortice.Direct3D11;
using Vortice.WIC;

namespace LorsaLor.Gpu;

/// <summary>
/// Copies a GPU texture back to the CPU, writes it as a PNG, and compares
/// two PNG files.
/// </summary>
public static class Readback
{
    /// The texture's pixels, row-contiguous BGRA.
    public static byte[] Bgra(GpuDevice gpu, ID3D11Texture2D texture, out int width, out int height)
    {
        var desc = texture.Description;
        width = (int)desc.Width;
        height = (int)desc.Height;
        using var staging = gpu.Device.CreateTexture2D(new Texture2DDescription(
            desc.Format, desc.Width, desc.Height, 1, 1,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, 1, 0, ResourceOptionFlags.None));
        gpu.Context.CopyResource(staging, texture);
        var map = gpu.Context.Map(staging, 0, MapMode.Read);
        // The array assumes four bytes per pixel, matching a BGRA texture.
        var bytes = new byte[width * height * 4];
        // RowPitch can exceed width * 4 because of row padding, so each row is copied on its own.
        // The long multiply keeps y * pitch from overflowing int on tall textures.
        for (var y = 0; y < height; y++)
            System.Runtime.InteropServices.Marshal.Copy(map.DataPointer + (nint)(y * (long)map.RowPitch),
                bytes, y * width * 4, width * 4);
        gpu.Context.Unmap(staging, 0);
        return bytes;
    }

    public static void ToPng(GpuDevice gpu, ID3D11Texture2D texture, string path)
    {
        var bytes = Bgra(gpu, texture, out var width, out var height);
        WritePng(bytes, width, height, path);
    }

    public static void WritePng(byte[] bytes, int w, int h, string path)
    {
        using var wic = new IWICImagingFactory();
        using var stream = wic.CreateStream(path, FileAccess.Write);
        using var encoder = wic.CreateEncoder(ContainerFormat.Png, stream, BitmapEncoderCacheOption.NoCache);
        using var frame = encoder.CreateNewFrame(out var properties);
        frame.Initialize(properties);
        frame.SetSize((uint)w, (uint)h);
        var pixelFormat = PixelFormat.Format32bppBGRA;
        frame.SetPixelFormat(ref pixelFormat);
        // The stride of w * 4 matches the tightly packed rows that Bgra produces.
        frame.WritePixels((uint)h, (uint)(w * 4), bytes);
        frame.Commit();
        encoder.Commit();
    }

    /// Mean absolute difference across B, G, R, A; 255 when the sizes differ.
    public static double MeanDifference(string pngA, string pngB)
    {
        var (a, w1, h1) = Load(pngA);
        var (b, w2, h2) = Load(pngB);
        // 255 is the largest possible mean, so a size mismatch reads as totally different.
        if (w1 != w2 || h1 != h2) return 255;
        long sum = 0;
        for (var i = 0; i < a.Length; i++) sum += Math.Abs(a[i] - b[i]);
        // Identical files give 0. If one pixel's four bytes each differ by 4 in a 2x1 image, the
        // sum is 16 over 8 bytes, giving 2.
        return sum / (double)a.Length;
    }

    static (byte[] bytes, int w, int h) Load(string path)
    {
        using var wic = new IWICImagingFactory();
        using var decoder = wic.CreateDecoderFromFileName(path, FileAccess.Read, DecodeOptions.CacheOnDemand);
        using var frame = decoder.GetFrame(0);
        using var converter = wic.CreateFormatConverter();
        // Whatever the stored pixel format, the converter yields 32bppBGRA, so both images compare
        // byte for byte.
        converter.Initialize(frame, PixelFormat.Format32bppBGRA);
        var w = converter.Size.Width;
        var h = converter.Size.Height;
        var bytes = new byte[w * h * 4];
        converter.CopyPixels((uint)(w * 4), bytes);
        return (bytes, w, h);
    }
}
