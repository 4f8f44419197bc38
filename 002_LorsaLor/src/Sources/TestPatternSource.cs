using LorsaLor.Gpu;
using Vortice.Direct3D11;

namespace LorsaLor.Sources;

/// <summary>A generated picture for checks that need no camera: eight colour bars, a white marker that moves one
/// pixel a frame across them, and the frame number as 32 black/white blocks along the top-left, most significant
/// bit first, which <see cref="DecodeFrame"/> reads back. A frozen pattern always shows frame 0.</summary>
public sealed class TestPatternSource : IStudioSource
{
    /// <summary>Side of one frame-number block, in pixels.</summary>
    public const int Block = 8;

    private const int BitColumns = 32;

    private static readonly uint[] Bars =
    [
        0xFFC0C0C0, // white, 0xAARRGGBB
        0xFFC0C000, // yellow
        0xFF00C0C0, // cyan
        0xFF00C000, // green
        0xFFC000C0, // magenta
        0xFFC00000, // red
        0xFF0000C0, // blue
        0xFF101010, // black
    ];

    private readonly GpuDevice _gpu;
    private readonly ID3D11Texture2D _tex;
    private readonly uint[] _pixels;
    private readonly bool _frozen;

    public ID3D11ShaderResourceView View { get; }
    public int Width { get; }
    public int Height { get; }

    public TestPatternSource(GpuDevice gpu, int width, int height, bool frozen = false)
    {
        _gpu = gpu;
        // 32 bit blocks need 256 columns.
        Width = Math.Max(width, BitColumns * Block);
        // At least 16 rows, so there is room for the 8-pixel blocks.
        Height = Math.Max(height, 16);
        _frozen = frozen;
        _pixels = new uint[Width * Height];
        _tex = gpu.Device.CreateTexture2D(new Texture2DDescription(
            Vortice.DXGI.Format.B8G8R8A8_UNorm, (uint)Width, (uint)Height, 1, 1, BindFlags.ShaderResource));
        View = gpu.Device.CreateShaderResourceView(_tex);
        // Fills the texture at once so that View has a picture before the first tick.
        Tick(0);
    }

    public unsafe void Tick(long frame)
    {
        if (_frozen)
            frame = 0;
        // Any leftover columns on the right, when Width is not a multiple of 8, take the last bar.
        var barWidth = Width / Bars.Length;
        // The marker wraps at the width and covers five pixels, from marker-2 to marker+2.
        var marker = (int)(frame % Width);
        for (var row = 0; row < Height; row++)
        {
            for (var col = 0; col < Width; col++)
                _pixels[row * Width + col] = Math.Abs(col - marker) < 3
                    ? 0xFFFFFFFFu
                    : Bars[Math.Min(col / barWidth, Bars.Length - 1)];
        }

        for (var bit = 0; bit < BitColumns; bit++)
        {
            // Only the low 32 bits of the frame are drawn, so frame 2^32 reads back as 0.
            var on = ((frame >> (BitColumns - 1 - bit)) & 1) == 1;
            var colour = on ? 0xFFFFFFFFu : 0xFF000000u;
            for (var dy = 0; dy < Block; dy++)
                for (var dx = 0; dx < Block; dx++)
                    _pixels[dy * Width + bit * Block + dx] = colour;
        }

        fixed (uint* p = _pixels)
            _gpu.Context.UpdateSubresource(_tex, 0, null, (nint)p, (uint)(Width * 4), 0);
    }

    /// <summary>One bit per block, sampled at its middle, MSB first - the encode <see cref="Tick"/> draws, read back.</summary>
    public static long DecodeFrame(ReadOnlySpan<byte> bgraRow, int blockPixels)
    {
        long frame = 0;
        for (var bit = 0; bit < BitColumns; bit++)
        {
            var x = bit * blockPixels + blockPixels / 2;
            // A row too short for every block stops early, giving only the high bits that were
            // read.
            if (x * 4 + 2 >= bgraRow.Length) break;
            // Byte 2 is red in BGRA; anything above 128 counts as a white block.
            frame = (frame << 1) | (bgraRow[x * 4 + 2] > 128 ? 1L : 0);
        }
        return frame;
    }

    public void Dispose()
    {
        View?.Dispose();
        _tex.Dispose();
    }
}
