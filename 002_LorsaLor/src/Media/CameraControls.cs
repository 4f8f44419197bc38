using System.Runtime.InteropServices;
using SynoNia.Core.Studio;
using Vortice.MediaFoundation;

namespace LorsaLor.Media;

/// <summary>
/// The adjustments a camera has built in, reached through <c>IAMVideoProcAmp</c> and
/// <c>IAMCameraControl</c> on the running capture source.
/// </summary>
public static class CameraControls
{
    private static readonly Guid VideoProcAmp = new("C6E13360-30AC-11d0-A18C-00A0C9118956");
    private static readonly Guid CameraControl = new("C6E13370-30AC-11d0-A18C-00A0C9118956");

    /// <summary>
    /// These flag values for the auto and manual setting are the ones used by IAMVideoProcAmp and
    /// IAMCameraControl.
    /// </summary>
    private const int FlagAuto = 1, FlagManual = 2;

    /// <summary>
    /// Each control: its id, its display name, whether it belongs to IAMVideoProcAmp (otherwise
    /// IAMCameraControl), and its property number there.
    /// </summary>
    private static readonly (string Id, string Name, bool UsesVideoProc, int Property)[] Known =
    [
        ("brightness",  "Brightness",              true,  0),
        ("contrast",    "Contrast",                true,  1),
        ("saturation",  "Saturation",              true,  3),
        ("sharpness",   "Sharpness",               true,  4),
        ("gamma",       "Gamma",                   true,  5),
        ("hue",         "Hue",                     true,  2),
        ("whitebalance","White balance",           true,  7),
        ("backlight",   "Backlight compensation",  true,  8),
        ("gain",        "Gain",                    true,  9),
        ("exposure",    "Exposure",                false, 4),
        ("focus",       "Focus",                   false, 6),
        ("zoom",        "Zoom",                    false, 3),
        ("pan",         "Pan",                     false, 0),
        ("tilt",        "Tilt",                    false, 1),
    ];

    /// <summary>
    /// Every known control the camera has, in the order of <see cref="Known"/>, with its range, step,
    /// default, present value and whether it is on auto now and can be.
    /// </summary>
    public static List<CameraControlInfo> Read(IMFMediaSource source)
    {
        var list = new List<CameraControlInfo>();
        nint proc = Query(source, true), camera = Query(source, false);
        try
        {
            foreach (var k in Known)
            {
                var item = k.UsesVideoProc ? proc : camera;
                // A control the camera lacks, or will not read out, is left out.
                if (item == 0 || GetRange(item, k.Property, out var min, out var max, out var step, out var def, out var caps) != 0 ||
                    Get(item, k.Property, out var value, out var flags) != 0) continue;
                list.Add(new CameraControlInfo(k.Id, k.Name, min, max, step, def, value, (flags & FlagAuto) != 0, (caps & FlagAuto) != 0));
            }
        }
        finally
        {
            if (proc != 0) Marshal.Release(proc);
            if (camera != 0) Marshal.Release(camera);
        }
        return list;
    }

    /// <summary>
    /// Sets one control by its id: to <paramref name="value"/>, or to the camera's own automatic. A
    /// control the camera lacks is left alone; a value it refuses throws.
    /// </summary>
    public static void Set(IMFMediaSource source, string id, int value, bool automatic)
    {
        var k = Known.FirstOrDefault(x => x.Id == id);
        if (k.Id is null) return;
        var item = Query(source, k.UsesVideoProc);
        if (item == 0) return;
        try
        {
            // Automatic keeps the value the camera has now, since some refuse one outside the range.
            if (automatic && Get(item, k.Property, out var now, out _) == 0) value = now;
            Marshal.ThrowExceptionForHR(SetValue(item, k.Property, value, automatic ? FlagAuto : FlagManual));
        }
        finally { Marshal.Release(item); }
    }

    // IAMVideoProcAmp and IAMCameraControl share one layout after IUnknown: GetRange, Set, Get.
    private static unsafe int GetRange(nint item, int property, out int min, out int max, out int step, out int def, out int caps)
    {
        int a, b, c, d, e;
        var hr = ((delegate* unmanaged[Stdcall]<nint, int, int*, int*, int*, int*, int*, int>)(*(void***)item)[3])(item, property, &a, &b, &c, &d, &e);
        (min, max, step, def, caps) = (a, b, c, d, e);
        return hr;
    }

    private static unsafe int SetValue(nint item, int property, int value, int flags) =>
        ((delegate* unmanaged[Stdcall]<nint, int, int, int, int>)(*(void***)item)[4])(item, property, value, flags);

    private static unsafe int Get(nint item, int property, out int value, out int flags)
    {
        int v, f;
        var hr = ((delegate* unmanaged[Stdcall]<nint, int, int*, int*, int>)(*(void***)item)[5])(item, property, &v, &f);
        (value, flags) = (v, f);
        return hr;
    }

    /// <summary>The source's IAMVideoProcAmp or IAMCameraControl interface, or zero where it has none.</summary>
    private static nint Query(IMFMediaSource source, bool proc)
    {
        var iid = proc ? VideoProcAmp : CameraControl;
        // A non-zero HRESULT means the camera does not offer this interface, and zero is returned
        // in its place. A pointer that is returned carries a COM reference that the caller owns.
        if (Marshal.QueryInterface(source.NativePointer, in iid, out var item) != 0) return 0;
        return item;
    }
}
