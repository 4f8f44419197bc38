using System.Runtime.InteropServices;
using SynoNia.Core.Studio;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.WIC;

namespace LorsaLor.Gpu;

/// Textures a filter samples - a look cube (ParseCube or a picture for files,
/// LutData.Look for built-ins), or a picture (WIC, premultiplied). Decoded once
/// and uploaded once, they ride along with every frame instead of being re-read.
///
/// File-backed entries match the file's last-write time, checked at most every
/// 2 s, so editing the file refreshes the texture. Built-ins never change.
/// Entries idle for a minute are dropped, swept at most every 10 s.
internal sealed class FilterTextures : IDisposable
{
    private readonly GpuDevice _gpu;
    private readonly Dictionary<string, Entry> _entries = [];
    private long _sweptAt;

    public FilterTextures(GpuDevice gpu) => _gpu = gpu;

    /// The look's cube, or null when the settings don't name one (or the file
    /// won't load - same as None).
    public ID3D11ShaderResourceView Lut(LayerFilter f, out int size)
    {
        var look = f.T("look");
        // Keys are prefixed ("lut|", "look|", "img|") so a path equal to a built-in name, or the
        // same file used as both look and picture, gets its own entry.
        var path = f.T("file");      // a file never loads as a like-named built-in
        var e = look == "file"
            ? FromFile("lut|" + path, path, LoadLutFile)
            : Fixed("look|" + look, () =>
            {
                return Upload(LutData.Look(look, 33));
            });
        size = e?.Size ?? 0;
        return e?.View!;
    }

    /// The picture, or null when the settings don't name one (or it won't
    /// load - same as None).
    public ID3D11ShaderResourceView? Picture(LayerFilter f)
    {
        var path = f.T("file");
        var e = FromFile("img|" + path, path, LoadPicture);
        return e?.View;
    }

    // - cache -

    private Entry Fixed(string key, Func<Entry> make)
    {
        Sweep(Environment.TickCount64);
        // Built-ins are made once per key and only the sweep ever removes them; they are never
        // re-checked.
        if (!_entries.TryGetValue(key, out var e)) _entries[key] = e = make();
        e.UsedAt = Environment.TickCount64;
        return e;
    }

    private Entry? FromFile(string key, string path, Func<string, Entry> load)
    {
        var now = Environment.TickCount64;
        Sweep(now);
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Within 2 s of the last stat the cached entry stands without touching the disk, including
        // a failed load, which stays null until the next check.
        if (_entries.TryGetValue(key, out var hit) && now - hit.CheckedAt < 2000)
        {
            hit.UsedAt = now;
            return hit.View is not null ? hit : null;
        }
        // A missing file reads as DateTime.MinValue, so it compares equal to an earlier missing
        // state and is not retried every 2 s; once the file appears the times differ and it loads.
        var written = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        if (hit is not null && hit.Written == written)
        {
            hit.CheckedAt = hit.UsedAt = now;
            return hit.View is not null ? hit : null;
        }
        // The old texture is released before reloading; a failed reload leaves an empty entry, not
        // the stale picture.
        hit?.Dispose();
        Entry e;
        // Failures are cached as an entry with no View, so a bad file is logged once per change
        // rather than on every frame.
        try { e = written == DateTime.MinValue ? new Entry() : load(path) ?? new Entry(); }
        catch (Exception ex) { Console.Error.WriteLine("filter file " + path + ": " + ex.Message); e = new Entry(); }
        e.Written = written;
        e.CheckedAt = e.UsedAt = now;
        _entries[key] = e;
        return e.View is not null ? e : null;
    }

    private void Sweep(long now)
    {
        if (now - _sweptAt < 10_000) return;
        _sweptAt = now;
        // Keys are copied to a list first because removing from the dictionary while enumerating
        // it would throw.
        foreach (var key in _entries.Where(kv => now - kv.Value.UsedAt > 60_000).Select(kv => kv.Key).ToList())
        {
            _entries[key].Dispose();
            _entries.Remove(key);
        }
    }

    // - loading -

    private Entry? LoadLutFile(string path) => Upload(path.EndsWith(".cube", StringComparison.OrdinalIgnoreCase)
        ? LutData.ParseCube(File.ReadAllText(path))
        : FromPixels(path, PixelFormat.Format32bppBGRA,
            (w, h, px) => LutData.FromImage(w, h, px)));

    /// RGBA float texels, alpha 1.
    private unsafe Entry Upload(LutData lut)
    {
        var n = lut.Size;
        // n³ texels of four floats; a 33 cube is 35,937 texels, about 575 KB. Rgb is expected to
        // hold 3·n³ values.
        var px = new float[n * n * n * 4];
        for (int i = 0, o = 0; i < lut.Rgb.Length; i += 3, o += 4)
        {
            px[o] = lut.Rgb[i]; px[o + 1] = lut.Rgb[i + 1]; px[o + 2] = lut.Rgb[i + 2]; px[o + 3] = 1;
        }
        ID3D11Texture3D tex;
        fixed (float* p = px)
        {
            // Row pitch is n·16 bytes and slice pitch n·n·16: for n = 33, 528 and 17,424.
            tex = _gpu.Device.CreateTexture3D(new Texture3DDescription(
                Format.R32G32B32A32_Float, (uint)n, (uint)n, (uint)n, 1, BindFlags.ShaderResource),
                new SubresourceData(p, (uint)(n * 16), (uint)(n * n * 16)));
        }
        return new Entry { Resource = tex, View = _gpu.Device.CreateShaderResourceView(tex), Size = n };
    }

    private unsafe Entry? LoadPicture(string path)
    {
        var (w, h, px) = FromPixels(path, PixelFormat.Format32bppPBGRA, (w, h, px) => (w, h, px));
        ID3D11Texture2D tex;
        fixed (byte* p = px)
            tex = _gpu.Device.CreateTexture2D(new Texture2DDescription(
                Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1, BindFlags.ShaderResource),
                new SubresourceData(p, (uint)(w * 4), 0));
        // Size carries the width here; Picture callers never read it.
        return new Entry { Resource = tex, View = _gpu.Device.CreateShaderResourceView(tex), Size = w };
    }

    /// The file's pixels in the wanted format, four bytes each, row by row.
    private static T? FromPixels<T>(string path, Guid format, Func<int, int, byte[], T> use)
    {
        using var imaging = new IWICImagingFactory();
        using var decoder = imaging.CreateDecoderFromFileName(path, FileAccess.Read);
        using var src = decoder.GetFrame(0);
        using var conv = imaging.CreateFormatConverter();
        conv.Initialize(src, format);
        var w = conv.Size.Width; var h = conv.Size.Height;
        // Caps the decode at 8192×8192, 256 MB of pixels, and rejects zero sizes before
        // allocating; the long product avoids int overflow.
        if (w <= 0 || h <= 0 || (long)w * h > 8192L * 8192) throw new InvalidDataException($"{w}×{h} is not a size to use");
        var px = new byte[w * h * 4];
        conv.CopyPixels((uint)(w * 4), px);
        return use(w, h, px);
    }

    /// <summary>
    /// Releases every GPU texture; the device itself is owned by GpuDevice and stays.
    /// </summary>
    public void Dispose()
    {
        foreach (var e in _entries.Values) e.Dispose();
        _entries.Clear();
    }

    private sealed class Entry : IDisposable
    {
        public ID3D11Resource? Resource;
        public ID3D11ShaderResourceView? View;
        public int Size;
        public DateTime Written;    // the file's last-write time, once loaded
        public long CheckedAt;      // Environment.TickCount64 of the last stat
        public long UsedAt;

        public void Dispose()
        {
            View?.Dispose(); Resource?.Dispose();
            View = null!; Resource = null!;
        }
    }
}
