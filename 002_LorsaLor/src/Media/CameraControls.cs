using System.Runtime.InteropServices;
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
    private static readonly (string Id, string Name, bool UsesVideoProc, int ClsId)[] Known =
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
