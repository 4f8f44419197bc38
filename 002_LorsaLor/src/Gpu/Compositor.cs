using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using LorsaLor.Sources;
using SynoNia.Core.Studio;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.Direct3D11.D3D11;

namespace LorsaLor.Gpu;

/// <summary>
/// Draws the scene onto a canvas texture, back to front, every layer positioned and cropped.
/// </summary>
public sealed class Compositor : IDisposable
{
    private readonly GpuDevice _gpu;
    private readonly ID3D11VertexShader _vs;
    private readonly ID3D11PixelShader _ps;
    private readonly ID3D11Buffer _constants;
    private readonly ID3D11SamplerState _sampler;
    private readonly ID3D11BlendState _blend;
    private readonly ID3D11RasterizerState _raster;

    public ID3D11Texture2D Canvas { get; }
    public ID3D11ShaderResourceView CanvasView { get; }
    public int Width { get; }
    public int Height { get; }

    public Compositor(GpuDevice gpu, int width, int height)
    {
        _gpu = gpu;
        Width = width;
        Height = height;

        // The shader divides colour by alpha to work on straight colour. It multiplies back before
        // returning, so its output is premultiplied. The frame's signed distance gives a one-pixel
        // soft edge, and the border is a ring of width border.a just inside that edge.
        const string src = @"cbuffer Quad : register(b0)
{
    float4 dst; float4 src; float4 tint;
    float4 shape;      // x,y = layer size in canvas px; z = corner radius px; w = 0 rect, 1 rounded, 2 circle
    float4 border;     // rgb = colour (straight), a = width px (0 = none)
    float4 key;        // rgb = key colour, a = 1 when on
    float4 keyp;       // x = similarity, y = smoothness, z = spill, w = 1 when the source is opaque
    float4 adj;        // x = brightness (-1..1), y = contrast (x, 1 = as is), z = saturation (x, 1 = as is), w = gamma (1 = as is)
    float4 adj2;       // x = warmth (-1..1), y = sharpness (0..2), z = 1 when adjusted at all, w unused
    float4 texel;      // xy = one pixel of the texture in uv
};
Texture2D tex : register(t0);
SamplerState smp : register(s0);
struct VSOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; float2 lp : TEXCOORD1; };
VSOut VS(uint id : SV_VertexID)
{
    float2 c = float2(id & 1, id >> 1);
    VSOut o;
    o.pos = float4(lerp(dst.x, dst.z, c.x), lerp(dst.y, dst.w, c.y), 0, 1);
    o.uv = float2(lerp(src.x, src.z, c.x), lerp(src.y, src.w, c.y));
    o.lp = c * shape.xy;
    return o;
}
float2 Chroma(float3 rgb) { return float2(dot(rgb, float3(-0.1146, -0.3854, 0.5)), dot(rgb, float3(0.5, -0.4542, -0.0458))); }
float4 PS(VSOut i) : SV_Target
{
    float4 c = tex.Sample(smp, i.uv);
    if (keyp.w > 0.5) c.a = 1;
    float3 rgb = c.a > 0.0001 ? c.rgb / c.a : float3(0, 0, 0);    // straight colour
    float a = c.a;
    if (adj2.z > 0.5)
    {
        if (adj2.y > 0.001)
        {
            float4 n = tex.Sample(smp, i.uv + float2(texel.x, 0)) + tex.Sample(smp, i.uv - float2(texel.x, 0))
                     + tex.Sample(smp, i.uv + float2(0, texel.y)) + tex.Sample(smp, i.uv - float2(0, texel.y));
            float3 around = n.a > 0.0001 ? n.rgb / n.a : rgb;
            rgb = rgb + adj2.y * (rgb - around);
        }
        rgb = pow(saturate(rgb), 1.0 / adj.w);
        rgb = (rgb - 0.5) * adj.y + 0.5 + adj.x;
        float g = dot(rgb, float3(0.2126, 0.7152, 0.0722));
        rgb = lerp(float3(g, g, g), rgb, adj.z);
        rgb += float3(0.08, 0.02, -0.08) * adj2.x;
        rgb = saturate(rgb);
    }
    if (key.a > 0.5)
    {
        float d = distance(Chroma(rgb), Chroma(key.rgb));
        float keep = saturate((d - keyp.x) / max(keyp.y, 0.001));
        a *= keep * keep * (3 - 2 * keep);
        float spill = saturate((d - keyp.x) / max(keyp.z, 0.001));
        float grey = dot(rgb, float3(0.2126, 0.7152, 0.0722));
        rgb = lerp(float3(grey, grey, grey), rgb, spill);
    }
    if (shape.w > 0.5 || border.a > 0)
    {
        float2 halfs = shape.xy * 0.5;
        float2 p = i.lp - halfs;
        float d;
        if (shape.w > 1.5) d = (length(p / halfs) - 1) * min(halfs.x, halfs.y);     // an ellipse, close enough to a distance
        else
        {
            float r = shape.w > 0.5 ? min(shape.z, min(halfs.x, halfs.y)) : 0;
            float2 q = abs(p) - (halfs - r);
            d = length(max(q, 0)) + min(max(q.x, q.y), 0) - r;
        }
        float inside = saturate(0.5 - d);
        float ring = border.a > 0 ? saturate(0.5 - (-d - border.a)) : 0;
        rgb = lerp(rgb, border.rgb, ring);
        a = lerp(a, 1, ring) * inside;
    }
    return float4(rgb * a, a) * tint.a;
}";
        _vs = gpu.Device.CreateVertexShader(Compiler.Compile(src, "VS", "quad.hlsl", "vs_5_0").Span);
        _ps = gpu.Device.CreatePixelShader(Compiler.Compile(src, "PS", "quad.hlsl", "ps_5_0").Span);
        // The buffer size comes from QuadConstants. Its ten Vector4 fields must stay in the same
        // order as the shader's cbuffer, and 160 bytes keeps it a multiple of 16.
        var cb = new BufferDescription((uint)Marshal.SizeOf<QuadConstants>(), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write);
        _constants = gpu.Device.CreateBuffer(ref cb);

        _sampler = gpu.Device.CreateSamplerState(SamplerDescription.LinearClamp);
        _blend = gpu.Device.CreateBlendState(BlendDescription.AlphaBlend);
        _raster = gpu.Device.CreateRasterizerState(RasterizerDescription.CullNone);

        // A second shader runs a layer's filters, one pass each, into textures of its own; a layer with none on costs
        // none of this.
        const string fsrc = @"cbuffer Filter : register(b0) { float4 p0; float4 p1; float4 texel; int4 mode; };
Texture2D tex : register(t0);
Texture2D img : register(t1);
Texture3D lut : register(t2);
SamplerState smp : register(s0);
struct FOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
FOut VS(uint id : SV_VertexID)
{
    float2 c = float2(id & 1, id >> 1);
    FOut o;
    o.pos = float4(c.x * 2 - 1, 1 - c.y * 2, 0, 1);
    o.uv = c;
    return o;
}
float Luma(float3 c) { return dot(c, float3(0.2126, 0.7152, 0.0722)); }
float2 Chroma(float3 rgb) { return float2(dot(rgb, float3(-0.1146, -0.3854, 0.5)), dot(rgb, float3(0.5, -0.4542, -0.0458))); }
float3 Straight(float4 c) { return c.a > 0.0001 ? c.rgb / c.a : float3(0, 0, 0); }
float4 At(float2 uv) { return tex.SampleLevel(smp, uv, 0); }
float3 Blend(float3 b, float3 s, int m)
{
    if (m == 1) return b * s;                                                           // multiply
    if (m == 2) return 1 - (1 - b) * (1 - s);                                           // screen
    if (m == 3) return lerp(2 * b * s, 1 - 2 * (1 - b) * (1 - s), step(0.5, b));        // overlay
    if (m == 4) return saturate(b + s);                                                 // add
    if (m == 5) return lerp(2 * b * s + b * b * (1 - 2 * s), sqrt(b) * (2 * s - 1) + 2 * b * (1 - s), step(0.5, s));   // soft light
    return s;                                                                           // normal
}
float4 PS(FOut i) : SV_Target
{
    int k = mode.x;
    if (k == 8)
    {
        // blur, one direction per pass (p0.zw = one pixel that way): radius p0.x, sigma p0.y
        float4 sum = 0; float wsum = 0; int r = (int)ceil(p0.x);
        [loop] for (int t = -r; t <= r; t++)
        {
            float w = exp(-(t * t) / (2 * p0.y * p0.y));
            sum += w * At(i.uv + t * p0.zw); wsum += w;
        }
        return sum / wsum;
    }
    float4 c = At(i.uv);
    float a = c.a;
    float3 rgb = Straight(c);
    if (k == 0)
    {
        // colour correction: p0 = brightness, contrast x, saturation x, gamma; p1 = warmth, hue (radians), opacity
        rgb = pow(saturate(rgb), 1.0 / p0.w);
        rgb = (rgb - 0.5) * p0.y + 0.5 + p0.x;
        if (p1.y != 0)
        {
            float3 ax = float3(0.57735, 0.57735, 0.57735);
            float cs = cos(p1.y), sn = sin(p1.y);
            rgb = rgb * cs + cross(ax, rgb) * sn + ax * dot(ax, rgb) * (1 - cs);
        }
        float g = Luma(rgb);
        rgb = lerp(float3(g, g, g), rgb, p0.z);
        rgb += float3(0.08, 0.02, -0.08) * p1.x;
        rgb = saturate(rgb);
        a *= p1.z;
    }
    else if (k == 1)
    {
        // sharpen: away from the 4 neighbours, p0.x
        float4 n = At(i.uv + float2(texel.x, 0)) + At(i.uv - float2(texel.x, 0)) + At(i.uv + float2(0, texel.y)) + At(i.uv - float2(0, texel.y));
        float3 around = n.a > 0.0001 ? n.rgb / n.a : rgb;
        rgb = saturate(rgb + p0.x * (rgb - around));
    }
    else if (k == 2)
    {
        // green screen: chroma distance to p0.rgb; p1 = similarity, smoothness, spill
        float d = distance(Chroma(rgb), Chroma(p0.rgb));
        float keep = saturate((d - p1.x) / max(p1.y, 0.001));
        a *= keep * keep * (3 - 2 * keep);
        float spill = saturate((d - p1.x) / max(p1.z, 0.001));
        float grey = Luma(rgb);
        rgb = lerp(float3(grey, grey, grey), rgb, spill);
    }
    else if (k == 3)
    {
        // colour key: plain colour distance to p0.rgb; p1 = similarity, smoothness
        float keep = saturate((distance(rgb, p0.rgb) - p1.x) / max(p1.y, 0.001));
        a *= keep * keep * (3 - 2 * keep);
    }
    else if (k == 4)
    {
        // luma key: keeps p0.x..p0.y, soft p0.z
        float l = Luma(rgb), s = max(p0.z, 0.001);
        a *= smoothstep(p0.x - s, p0.x, l) * (1 - smoothstep(p0.y, p0.y + s, l));
    }
    else if (k == 5)
    {
        // LUT: p0.x amount, p0.y its size (the table's own points sit in the middle of its texels)
        float n = p0.y;
        float3 uvw = saturate(rgb) * ((n - 1) / n) + 0.5 / n;
        rgb = lerp(rgb, lut.SampleLevel(smp, uvw, 0).rgb, p0.x);
    }
    else if (k == 6)
    {
        // image overlay over the layer (stretched to it): p0.x opacity, mode.y blend mode
        float4 im = img.SampleLevel(smp, i.uv, 0);
        float ia = im.a * p0.x;
        float3 s = Straight(im);
        float3 top = lerp(s, Blend(saturate(rgb), s, mode.y), saturate(a));
        return float4(top * ia + rgb * a * (1 - ia), ia + a * (1 - ia));
    }
    else if (k == 7)
    {
        // image mask: mode.y 0 solid, 1 see-through, 2 light, 3 dark parts of the mask show the layer
        float4 m = img.SampleLevel(smp, i.uv, 0);
        float l = Luma(Straight(m));
        a *= mode.y == 0 ? m.a : mode.y == 1 ? 1 - m.a : mode.y == 2 ? l * m.a : (1 - l) * m.a;
    }
    else if (k == 9)
    {
        // vignette: p0.x strength, from p0.y (0 the middle, 1 a corner) over p0.z
        float r = length((i.uv - 0.5) * 2) / 1.41421;
        rgb *= 1 - p0.x * smoothstep(p0.y, p0.y + p0.z, r);
    }
    return float4(rgb * a, a);
}";
        _filterVs = gpu.Device.CreateVertexShader(Compiler.Compile(fsrc, "VS", "filter.hlsl", "vs_5_0").Span);
        _filterPs = gpu.Device.CreatePixelShader(Compiler.Compile(fsrc, "PS", "filter.hlsl", "ps_5_0").Span);
        // FilterConstants is 64 bytes: three Vector4 fields plus four ints that the shader reads
        // as mode.
        var fcb = new BufferDescription((uint)Marshal.SizeOf<FilterConstants>(), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write);
        _filterConstants = gpu.Device.CreateBuffer(ref fcb);
        _replace = gpu.Device.CreateBlendState(BlendDescription.Opaque);
        _textures = new FilterTextures(gpu);

        (Canvas, _canvasTarget, CanvasView) = Target(width, height);
        // Two screen-sized textures a scene fade draws both its scenes into, then blends between them.
        (_fadeA, _fadeATarget, _fadeAView) = Target(width, height);
        (_fadeB, _fadeBTarget, _fadeBView) = Target(width, height);
    }

    private readonly ID3D11RenderTargetView _canvasTarget;
    private readonly ID3D11Texture2D _fadeA, _fadeB;
    private readonly ID3D11RenderTargetView _fadeATarget, _fadeBTarget;
    private readonly ID3D11ShaderResourceView _fadeAView, _fadeBView;

    private (ID3D11Texture2D Tex, ID3D11RenderTargetView Target, ID3D11ShaderResourceView View) Target(int w, int h)
    {
        // Each screen-sized target is both drawn into and sampled from, so it gets both bindings.
        var tex = _gpu.Device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1, BindFlags.ShaderResource | BindFlags.RenderTarget));
        return (tex, _gpu.Device.CreateRenderTargetView(tex), _gpu.Device.CreateShaderResourceView(tex));
    }

    /// <summary>
    /// Draws the scene into the canvas — this is the picture everything works from.
    /// </summary>
    public void Render(Scene scene, Func<string, IStudioSource?> find) => RenderInto(_canvasTarget, scene, find);

    /// <summary>
    /// Draws a scene fade: both scenes into textures of their own, then both, crossfaded, into the canvas, which is
    /// what everything downstream reads from.
    /// </summary>
    public void RenderFade(Scene from, Scene to, float t, Func<string, IStudioSource?> find)
    {
        // Both scenes go into their own screen-sized textures first, because each RenderInto
        // clears its target.
        RenderInto(_fadeATarget, from, find);
        RenderInto(_fadeBTarget, to, find);
        // The canvas is cleared to opaque black, so the blend starts from a known background.
        Begin(_canvasTarget, Width, Height, clear: true);
        Draw(_fadeAView, new Vector4(-1, 1, 1, -1), new Vector4(0, 0, 1, 1), 1f, default);
        // The new scene is laid over the full old one with alpha t, clamped to 0..1. For example,
        // t = 0.25 shows 25% of the new scene over 75% of the old.
        Draw(_fadeBView, new Vector4(-1, 1, 1, -1), new Vector4(0, 0, 1, 1), Math.Clamp(t, 0, 1), default);
    }

    /// <summary>
    /// Draws a texture filled onto a target.
    /// </summary>
    public void DrawTexture(ID3D11ShaderResourceView view, ID3D11RenderTargetView target, int targetWidth, int targetHeight)
    {
        Begin(target, targetWidth, targetHeight, clear: true);
        Draw(view, new Vector4(-1, 1, 1, -1), new Vector4(0, 0, 1, 1), 1f, default);
    }

    private void RenderInto(ID3D11RenderTargetView target, Scene scene, Func<string, IStudioSource?> find)
    {
        Begin(target, Width, Height, clear: true);
        // The count goes up on every RenderInto call, so one fade frame counts twice. Scratch ages
        // and the drop interval are measured in these calls.
        _frames++;
        foreach (var item in scene.Items)
        {
            // Hidden or zero-sized layers are skipped before the source is looked up.
            if (!item.Visible || item.Width <= 0 || item.Height <= 0) continue;
            var src = find(item.SourceId);
            var view = src?.View;
            // A source that cannot be found, has no view yet, or reports no size is skipped for
            // this frame.
            if (view is null || src!.Width <= 0 || src.Height <= 0) continue;

            // The crop, as the window of the source the layer reads.
            var c = item.Crop;
            // The crop arrives in source pixels and becomes a uv window. For example, on a
            // 1920-wide source, Left = 192 and Right = 384 give u0 = 0.1 and u1 = 0.8.
            float u0 = (float)c.Left / src.Width, v0 = (float)c.Top / src.Height;
            float u1 = 1 - (float)c.Right / src.Width, v1 = 1 - (float)c.Bottom / src.Height;
            // A crop that meets or passes itself leaves an empty or reversed window, so the layer
            // is skipped rather than drawn inside out.
            if (u1 <= u0 || v1 <= v0) continue;

            // The layer's filters, in order, are what change the picture — a colour correction, a key, a blur. Each one
            // is a pass; with none turned on the layer is one read, and nothing more.
            _active.Clear();
            bool any = false;
            // A zoom only picks a window of the source — it never touches the colour — so it folds into the crop the
            // layer is drawn through, and the layer is drawn once.
            foreach (var f in item.Filters ?? [])
            {
                if (!f.On || f.IsNeutral) continue;
                // A zoom only narrows the uv window, so it never becomes a pass and never sets
                // any.
                if (f.Kind == FilterKind.Zoom)
                {
                    // Zoom and its x/y offsets are percentages, so 200 means a factor of 2.
                    double z = f.V("zoom") / 100.0;
                    var (l, rw) = LayerZoom.Window(u0, u1, z, f.V("x") / 100.0);
                    var (tp, bm) = LayerZoom.Window(v0, v1, z, f.V("y") / 100.0);
                    (u0, u1) = ((float)l, (float)rw);
                    (v0, v1) = ((float)tp, (float)bm);
                    continue;
                }
                _active.Add(f);
                any = true;
            }

            // Canvas pixels become clip space: x runs -1..1 left to right, and y runs +1..-1 top
            // to bottom. For example, with Width 1920, X = 480 gives -0.5, and with Height 1080, Y
            // = 270 gives 0.5.
            float dx0 = (float)(item.X / Width * 2 - 1), dy0 = (float)(1 - item.Y / Height * 2);
            float dx1 = (float)((item.X + item.Width) / Width * 2 - 1), dy1 = (float)(1 - (item.Y + item.Height) / Height * 2);
            // Mirrored is the same window read backwards — which is all a mirror has ever been here.
            if (item.Mirror) (u0, u1) = (u1, u0);
            var dst = new Vector4(dx0, dy0, dx1, dy1);
            var uv = new Vector4(u0, v0, u1, v1);

            // With no active filter, the layer is drawn straight from its source through its frame
            // in one read, and the opaque flag is honoured there.
            if (!any) { Draw(view, dst, uv, 1f, Look(item, src.Opaque)); continue; }

            // Anything adjusted draws itself first — corrected, keyed, blurred, or bent by its own mask —
            // then the layer is drawn a second time from that picture, through its own shape and look. With
            // nothing on it, a layer still costs one read and nothing more, as it always has.
            var adjusted = DrawFiltered(item, src, view, uv);
            // DrawFiltered moved the target, viewport, shaders and blend state onto its scratch
            // textures. The layer's target is bound again without clearing, so the layers beneath
            // it stay.
            Begin(target, Width, Height, clear: false);
            // The filtered picture already carries its own alpha, and an opaque source was made
            // solid during the copy. Passing false keeps the shader from forcing alpha back to 1
            // and undoing a key or mask.
            Draw(adjusted, dst, new Vector4(0, 0, 1, 1), 1f, Look(item, false));
            // The scratch view stays bound to slot 0 after the draw. It is emptied here so the
            // next layer's filter pass can bind that same texture as a target.
            UnbindInputs();
        }
        DropUnusedScratch();
    }

    // Small textures that hold one adjusted layer while the pass after it still needs the one before — recycled across
    // layers and frames, and let go once a while with nothing to do.
    private readonly Dictionary<(int, int), Scratch> _scratch = new();
    private long _frames;

    private sealed class Scratch : IDisposable
    {
        public readonly ID3D11Texture2D[] Tex = new ID3D11Texture2D[2];
        public readonly ID3D11RenderTargetView[] Target = new ID3D11RenderTargetView[2];
        public readonly ID3D11ShaderResourceView[] View = new ID3D11ShaderResourceView[2];
        public long UsedAt;

        public Scratch(ID3D11Device d, int w, int h)
        {
            for (int i = 0; i < 2; i++)
            {
                // Scratch textures are 16-bit float rather than 8-bit. This keeps precision across
                // chained passes and lets straight colour survive being divided back out of
                // premultiplied alpha.
                Tex[i] = d.CreateTexture2D(new Texture2DDescription(Format.R16G16B16A16_Float, (uint)w, (uint)h, 1, 1,
                    BindFlags.ShaderResource | BindFlags.RenderTarget));
                Target[i] = d.CreateRenderTargetView(Tex[i]);
                View[i] = d.CreateShaderResourceView(Tex[i]);
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < 2; i++) { View[i].Dispose(); Target[i].Dispose(); Tex[i].Dispose(); }
        }
    };

    private readonly List<LayerFilter> _active = new();

    [StructLayout(LayoutKind.Sequential)]
    private struct QuadConstants
    {
        public Vector4 Dst, Src, Tint, Shape, Border, Key, KeyP, Adj, Adj2, Texel;
    }

    private readonly ID3D11VertexShader _filterVs;
    private readonly ID3D11PixelShader _filterPs;
    private readonly ID3D11Buffer _filterConstants;
    private readonly ID3D11BlendState _replace;
    private readonly FilterTextures _textures;

    // What one pass of the picture-changing shader is told: its numbers, which filter, and which of its choices.
    [StructLayout(LayoutKind.Sequential)]
    private struct FilterConstants
    {
        public Vector4 P0, P1, Texel;
        /// <summary>
        /// Kind and Choice become mode.x and mode.y. The two pad fields fill out the int4.
        /// </summary>
        public int Kind, Choice, Pad0, Pad1;
    }

    /// <summary>
    /// Runs the layer's active filters over its own picture, into textures of its own size — the size it fills on the
    /// scene — and hands back the last of them. Nothing here knows where the layer sits; the caller draws the result
    /// through the layer's frame, the way it draws any other texture, so every shape and border is one code path.
    /// </summary>
    private ID3D11ShaderResourceView DrawFiltered(SceneItem item, IStudioSource src, ID3D11ShaderResourceView view, Vector4 uv)
    {
        // The textures are the size the layer occupies.
        int w = Math.Clamp((int)Math.Round(item.Width), 1, 4096), h = Math.Clamp((int)Math.Round(item.Height), 1, 4096);
        // Scratch pairs are shared by size. Layers of equal size reuse one pair, which works
        // because each layer's filtered result is drawn before the next layer starts.
        if (!_scratch.TryGetValue((w, h), out var s)) _scratch[(w, h)] = s = new Scratch(_gpu.Device, w, h);
        // This stamp is what keeps a pair from being dropped as unused.
        s.UsedAt = _frames;

        // A plain copy first — the blur reads what it wrote, so neither pass can be the source of the other — and then
        // each pass alternates between the two, so the last one lands where the caller is about to read from.
        Begin(s.Target[0], w, h, clear: true, transparent: true);
        // The plain copy into Target[0] carries only the layer size and the opaque flag. Shape
        // code 0 with no border means no frame is cut here, so the frame is applied once, on the
        // final draw.
        Draw(view, new Vector4(-1, 1, 1, -1), uv, 1f, new Compositor.LayerLook(new Vector4(w, h, 0, 0), default, default, new Vector4(0, 0, 0, src.Opaque ? 1 : 0)));

        int read = 0;
        var ctx = _gpu.Context;
        var texel = new Vector4(1f / w, 1f / h, 0, 0);
        foreach (var f in _active)
        {
            if (!Constants(f, texel, out var constants, out var picture, out var lut)) continue;
            int passes = f.Kind == FilterKind.Blur ? 2 : 1;
            // Each pass reads s.View[read] and writes the other texture, then the increment flips
            // read. After the loop, read always names the texture written last, which is the one
            // DrawFiltered hands back.
            for (int pass = 0; pass < passes; pass++, read = 1 - read)
            {
                // The blur runs as two one-direction passes: the first steps one texel across (Z),
                // the second one texel down (W). Both share the same radius and sigma.
                if (f.Kind == FilterKind.Blur) { constants.P0.Z = pass == 0 ? texel.X : 0; constants.P0.W = pass == 0 ? 0 : texel.Y; }
                // A texture cannot be an input and the render target at once. The slots are
                // emptied before the pass's target, which was the previous pass's input, is bound
                // for writing.
                UnbindInputs();
                ctx.OMSetRenderTargets(s.Target[1 - read]);
                ctx.RSSetViewport(new Viewport(0, 0, w, h));
                ctx.OMSetBlendState(_replace);
                ctx.VSSetShader(_filterVs);
                ctx.PSSetShader(_filterPs);
                ctx.PSSetConstantBuffer(0, _filterConstants);
                ctx.PSSetSampler(0, _sampler);
                // WriteDiscard hands back a fresh buffer, so every pass must write all of its
                // constants, not only the ones that changed.
                MappedSubresource map = ctx.Map(_filterConstants, MapMode.WriteDiscard);
                Marshal.StructureToPtr(constants, map.DataPointer, false);
                ctx.Unmap(_filterConstants);
                ctx.PSSetShaderResource(0, s.View[read]);
                // The picture and LUT slots are bound only when the filter has them. UnbindInputs
                // has already emptied them, so a filter without one finds nothing left from an
                // earlier filter.
                if (picture != null) ctx.PSSetShaderResource(1, picture);
                if (lut != null) ctx.PSSetShaderResource(2, lut);
                ctx.Draw(4, 0);
            }
        }
        UnbindInputs();
        return s.View[read];
    }

    /// <summary>
    /// Empties the three texture slots a filtered pass leaves bound, so the next draw on the context does not find the
    /// last picture still sitting in one of them and sample that.
    /// </summary>
    private void UnbindInputs()
    {
        var ctx = _gpu.Context;
        ctx.PSUnsetShaderResource(0); ctx.PSUnsetShaderResource(1); ctx.PSUnsetShaderResource(2);
    }

    // Every 120 frames, scratch textures unused for more than 600 frames are let go.
    private void DropUnusedScratch()
    {
        // The sweep runs only on every 120th frame. A pair goes once it has gone unused for more
        // than 600 frames.
        if (_frames % 120 != 0) return;
        // The keys are copied into a list first, because the dictionary cannot be changed while it
        // is being enumerated.
        foreach (var k in _scratch.Where(kv => _frames - kv.Value.UsedAt > 600).Select(kv => kv.Key).ToList())
        {
            _scratch[k].Dispose();
            _scratch.Remove(k);
        }
    }

    /// <summary>
    /// Fills one filter's numbers into the shader's constant block. Returns false when there is nothing to do — a
    /// picture or a table that cannot be found — so the layer still draws.
    /// </summary>
    private bool Constants(LayerFilter f, Vector4 texel, out FilterConstants c, out ID3D11ShaderResourceView? picture, out ID3D11ShaderResourceView? lut)
    {
        // Kind is passed as its plain integer and read by the shader as mode.x. FilterKind values
        // must therefore equal the shader's numbers, for example 8 for the blur.
        c = new FilterConstants { Kind = (int)f.Kind, Texel = texel };
        picture = null;
        lut = null;
        switch (f.Kind)
        {
            case FilterKind.Color:
                // Slider values map onto shader units. Brightness 100 becomes +0.5, and contrast
                // or saturation 100 become ×2. Gamma ±100 becomes 2.5 or 0.4, which the shader
                // applies as pow(x, 1/gamma).
                c.P0 = new Vector4((float)(f.V("brightness") / 200), (float)(1 + f.V("contrast") / 100),
                    (float)(1 + f.V("saturation") / 100), (float)Math.Pow(2.5, f.V("gamma") / 100));
                // Hue arrives in degrees and goes out in radians; opacity 100 becomes 1.
                c.P1 = new Vector4((float)(f.V("warmth") / 100), (float)(f.V("hue") * Math.PI / 180), (float)(f.V("opacity") / 100), 0);
                break;
            case FilterKind.Sharpen:
                // Sharpen amount 100 gives a strength of 2.
                c.P0.X = (float)(f.V("amount") / 50);
                break;
            case FilterKind.ChromaKey:
                c.P0 = Rgb(f.T("color"));
                // Smoothness and spill are held at 0.1 or more, so the shader never divides by
                // less than 0.001.
                c.P1 = new Vector4((float)(f.V("similarity") / 100), (float)(Math.Max(0.1, f.V("smoothness")) / 100), (float)(Math.Max(0.1, f.V("spill")) / 100), 0);
                break;
            case FilterKind.ColorKey:
                c.P0 = Rgb(f.T("color"));
                c.P1 = new Vector4((float)(f.V("similarity") / 100), (float)(Math.Max(0.1, f.V("smoothness")) / 100), 0, 0);
                break;
            case FilterKind.LumaKey:
                c.P0 = new Vector4((float)(f.V("low") / 100), (float)(f.V("high") / 100), (float)(f.V("soft") / 100), 0);
                break;
            case FilterKind.Lut:
                // n is the LUT's size per side. The shader uses it to sample at the middle of its
                // texels.
                lut = _textures.Lut(f, out int n);
                if (lut is null) return false;
                c.P0 = new Vector4((float)(f.V("amount") / 100), n, 0, 0);
                break;
            case FilterKind.Image:
            case FilterKind.Mask:
                picture = _textures.Picture(f);
                if (picture is null) return false;
                c.P0.X = (float)(f.V("opacity") / 100);
                {
                    var field = FilterCatalog.Of(f.Kind).Field(f.Kind == FilterKind.Image ? "blend" : "mode");
                    // A choice that cannot be found falls back to index 0, the first entry,
                    // because FindIndex returns -1 when nothing matches.
                    c.Choice = Math.Max(0, field.Choices.ToList().FindIndex(x => x.Key == f.T(field.Key)));
                }
                break;
            case FilterKind.Blur:
                // A radius in pixels and a sigma that follows it — the sigma stays wide enough that a large radius
                // comes out smooth, and never narrower than half a pixel for a small one.
                double r = f.V("radius");
                // The sigma is half the radius but never under 0.5. For example, radius 10 gives
                // sigma 5, and radius 0.4 gives sigma 0.5.
                c.P0 = new Vector4((float)r, (float)Math.Max(0.5, r / 2), 0, 0);
                break;
            case FilterKind.Vignette:
                // Strength plainly; where the darkening begins, and how far it runs before it is full.
                double from = 0.15 + f.V("size") / 100 * 0.85;
                double soft = 0.05 + f.V("softness") / 100 * 0.95;
                c.P0 = new Vector4((float)(f.V("strength") / 100), (float)from, (float)soft, 0);
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// What a layer's frame, border and opacity look like to the shader.
    /// </summary>
    private static LayerLook Look(SceneItem item, bool opaque)
    {
        // Whether the source is opaque rides along in the key block's last number.
        float w = (float)item.Width, h = (float)item.Height;
        var frame = item.Frame;
        // These codes must match shape.w in the quad shader: 0 rectangle, 1 rounded, 2 ellipse.
        float shape = frame?.Shape switch { FrameShape.Rounded => 1, FrameShape.Circle => 2, _ => 0 };
        return new LayerLook(
            new Vector4(w, h, (float)((frame?.RadiusPct ?? 0) / 100 * Math.Min(w, h)), shape),
            frame is { BorderPx: > 0 } ? Rgb(frame.BorderColor, (float)frame.BorderPx) : Vector4.Zero,
            Vector4.Zero,
            new Vector4(0, 0, 0, opaque ? 1 : 0));
    }

    /// <summary>
    /// A colour in 0..1 for the shader: "#rrggbb" becomes three numbers, anything else white.
    /// </summary>
    private static Vector4 Rgb(string hex, float w = 1f)
    {
        // Only the exact "#rrggbb" form is read. For example, "#ff8000" gives 1, 0.502, 0.
        // Anything else is drawn white.
        int v = hex is { Length: 7 } && int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var n) ? n : 0xFFFFFF;
        return new Vector4(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, w);
    }

    /// <summary>Points the pipeline at a target.</summary>
    private void Begin(ID3D11RenderTargetView target, int w, int h, bool clear, bool transparent = false)
    {
        var ctx = _gpu.Context;
        ctx.OMSetRenderTargets(target);
        if (clear)
            ctx.ClearRenderTargetView(target, new Color4(0, 0, 0, transparent ? 0f : 1f));
        ctx.RSSetViewport(new Viewport(0, 0, w, h));
        ctx.RSSetState(_raster);
        ctx.OMSetBlendState(_blend);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        ctx.IASetInputLayout(null);
        ctx.VSSetShader(_vs);
        ctx.PSSetShader(_ps);
        ctx.VSSetConstantBuffer(0, _constants);
        ctx.PSSetConstantBuffer(0, _constants);   // the pixel shader reads the border and the key too
        ctx.PSSetSampler(0, _sampler);
    }

    /// <summary>
    /// Draws one texture onto a quad — a layer, or a whole picture.
    /// </summary>
    private void Draw(ID3D11ShaderResourceView view, Vector4 dst, Vector4 src, float alpha, LayerLook look = default)
    {
        var ctx = _gpu.Context;
        var k = new QuadConstants {
            Dst = dst, Src = src, Tint = new Vector4(1, 1, 1, alpha),
            Shape = look.Shape, Border = look.Border, Key = look.Key, KeyP = look.KeyP,
            Adj = look.Adj, Adj2 = look.Adj2, Texel = look.Texel };
        // WriteDiscard again means every draw rewrites the whole block. Unused parts of the look
        // default to zero, which turns shape, border and key off.
        MappedSubresource map = ctx.Map(_constants, MapMode.WriteDiscard);
        Marshal.StructureToPtr(k, map.DataPointer, false);
        ctx.Unmap(_constants);
        ctx.PSSetShaderResource(0, view);
        ctx.Draw(4, 0);
    }

    public void Dispose()
    {
        // Scratch pairs and filter textures are released before the device objects they were
        // created from.
        foreach (var s in _scratch.Values) s.Dispose();
        _textures.Dispose();
        _filterVs.Dispose(); _filterPs.Dispose(); _filterConstants.Dispose(); _replace.Dispose();
        _fadeAView.Dispose(); _fadeBView.Dispose(); _fadeATarget.Dispose(); _fadeBTarget.Dispose(); _fadeA.Dispose(); _fadeB.Dispose();
        CanvasView.Dispose(); _canvasTarget.Dispose(); Canvas.Dispose();
        _raster.Dispose(); _blend.Dispose(); _sampler.Dispose(); _constants.Dispose(); _ps.Dispose(); _vs.Dispose();
    }

    // What is special about one layer's corners, borders or key. Bundled so a new kind of the same thing is one field.
    private readonly record struct LayerLook(Vector4 Shape, Vector4 Border, Vector4 Key, Vector4 KeyP,
        Vector4 Adj = default, Vector4 Adj2 = default, Vector4 Texel = default);
}
