using SynoNia.Core.Streaming;
using Vortice.DXGI;

namespace SynoNia.Streaming;

/// <summary>The screens desktop duplication can capture.</summary>
public static class DxgiOutputs
{
    /// <summary>
    /// Every screen on the desktop, in the order of adapters and their outputs. The index counts
    /// the outputs before it, so on the first adapter it is the output ddagrab's output_idx names.
    /// </summary>
    public static IReadOnlyList<CaptureSource> List()
    {
        var screens = new List<CaptureSource>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        int index = 0;
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            using (adapter)
            {
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++, index++)
                {
                    using (output)
                    {
                        var d = output.Description;
                        if (!d.AttachedToDesktop) continue;
                        var r = d.DesktopCoordinates;
                        int w = r.Right - r.Left, h = r.Bottom - r.Top;
                        // The main screen is the one the desktop starts at.
                        bool main = r.Left == 0 && r.Top == 0;
                        screens.Add(new CaptureSource
                        {
                            Label = $"Screen {screens.Count + 1} · {w}×{h}" + (main ? " (main)" : ""),
                            DeviceName = d.DeviceName,
                            OutputIndex = index,
                            Primary = main,
                            Width = w,
                            Height = h,
                        });
                    }
                }
            }
        }
        return screens;
    }
}
