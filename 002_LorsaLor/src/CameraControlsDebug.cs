using LorsaLor.Media;
using SynoNia.Core.Studio;
using Vortice.MediaFoundation;

namespace LorsaLor;

/// <summary>--camera-controls-debug &lt;camera&gt;: opens one camera and prints the adjustments it
/// offers — range, step, default, value and auto — then sets each to the value it already has and
/// reads it back, to show which ones the driver really takes. Exit 1 when one does not keep it.</summary>
public static class CameraControlsDebug
{
    public static int Run(int camera)
    {
        // The index counts cameras as --camera-list shows them.
        CameraInfo cam = CameraList.Read(false, true)[camera];
        Console.WriteLine("camera-controls: " + cam.Name);
        IMFMediaSource? source = null;
        try
        {
            using (var attributes = MediaFactory.MFCreateAttributes(2))
            {
                attributes.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceAttributeKeys.SourceTypeVidcap).CheckError();
                attributes.Set(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink, cam.Id).CheckError();
                source = MediaFactory.MFCreateDeviceSource(attributes);
            }
            List<CameraControlInfo> controls = CameraControls.Read(source);
            if (controls.Count == 0) Console.WriteLine("  none: the driver offers no VideoProcAmp or CameraControl");
            bool ok = true;
            foreach (var c in controls)
            {
                CameraControls.Set(source, c.Id, c.Value, c.Auto);
                var back = CameraControls.Read(source).FirstOrDefault(x => x.Id == c.Id);
                bool kept = back != null && back.Value == c.Value && back.Auto == c.Auto;
                Console.WriteLine($"  {c.Id,-13} {c.Min}..{c.Max} step {c.Step}, default {c.Default}, now {c.Value}" +
                                  $"{(c.CanAuto ? c.Auto ? " (auto)" : " (manual, can be auto)" : "")}{(kept ? "" : " - did not keep its own value")}");
                ok &= kept;
            }
            return ok ? 0 : 1;
        }
        finally
        {
            try { source?.Shutdown(); } catch { }
            source?.Dispose();
        }
    }
}
