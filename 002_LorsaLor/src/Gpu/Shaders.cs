namespace LorsaLor.Gpu;

// Every GPU shader the app has, as text.
//
// Quad draws a picture over a rectangle of the canvas: its corners, the image's, a tint,
// a rounded or round cutout, a border, a colour key and a colour correction.
internal static class Shaders
{
    // cbuffer: ten float4s.
    public const string Quad = """
        cbuffer Quad : register(b0)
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
        }
        """;

    // One filter per draw over the whole target, reading the picture under it; mode.x picks
    // the filter: colour correction 0, sharpen 1, green screen 2, colour key 3, luma key 4,
    // LUT 5, image overlay 6, image mask 7, blur 8, vignette 9.
    //
    // Every picture is premultiplied alpha: the filters work on the straight colour and put
    // it back times the alpha.
    public const string Filter = """
        cbuffer Filter : register(b0) { float4 p0; float4 p1; float4 texel; int4 mode; };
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
        }
        """;
}
