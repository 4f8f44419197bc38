using System.Linq;
using SynoNia.Core.Studio;
using Vortice.MediaFoundation;

namespace LorsaLor.Media;

/// <summary>
/// The video inputs, each with the capture modes the driver offers.
///
/// Opening each device to list its modes is slow, so the modes are read only when asked for.
/// </summary>
public static class CameraList
{
    public static List<CameraInfo> Read(bool withModes, bool filtered = true)
    {
        // Media Foundation is started before any device is listed.
        Mf.Start();
        var results = new List<CameraInfo>();
        using (var attributes = MediaFactory.MFCreateAttributes(1))
        {
            // Source type Vidcap, and nothing else, so nothing outside the video
            // inputs is opened while only listing them.
            attributes.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceAttributeKeys.SourceTypeVidcap).CheckError();
            using var activates = MediaFactory.MFEnumDeviceSources(attributes);
            foreach (var activate in activates)
            {
                var name = activate.GetString(CaptureDeviceAttributeKeys.FriendlyName);
                var link = activate.GetString(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink);
                results.Add(new CameraInfo(link, name,
                                           withModes
                                               ? filtered ? CameraModes.Usable(Modes(link)) : Modes(link)
                                               : new List<CameraMode>()));
            }
        }
        return results;
    }

    private static List<CameraMode> Modes(string link)
    {
        var modes = new List<CameraMode>();
        IMFMediaSource? source = null;
        try
        {
            using (var attributes = MediaFactory.MFCreateAttributes(2))
            {
                attributes.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceAttributeKeys.SourceTypeVidcap).CheckError();
                attributes.Set(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink, link).CheckError();
                source = MediaFactory.MFCreateDeviceSource(attributes);
                using var reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, null);
                // Native types are read by index until the reader throws, which marks the end of
                // the list. A device with no types gives an empty list.
                for (var i = 0; ; i++)
                {
                    IMFMediaType type;
                    try { type = reader.GetNativeMediaType((int)SourceReaderIndex.FirstVideoStream, i); }
                    catch { break; }
                    using (type)
                    {
                        var size = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                        ulong rate = 0;
                        // A type without a frame rate keeps the rate at 0, and the mode is listed
                        // with 0 fps.
                        try { rate = type.GetUInt64(MediaTypeAttributeKeys.FrameRate); } catch { }
                        var den = (uint)(rate & 0xFFFFFFFF);
                        // The frame rate is a ratio packed into 64 bits, numerator high and
                        // denominator low. For example, 30000/1001 rounds to 30. A zero
                        // denominator gives 0 fps rather than a divide by zero.
                        var fps = den > 0 ? (int)Math.Round((double)(rate >> 32) / den) : 0;
                        // The frame size is packed the same way, with the width in the high 32
                        // bits and the height in the low 32 bits.
                        modes.Add(new CameraMode((int)(size >> 32), (int)(size & 0xFFFFFFFF), fps,
                                                 Mf.SubtypeName(type.GetGUID(MediaTypeAttributeKeys.Subtype))));
                    }
                }
            }
        }
        catch { /* no source, or one that has no modes to report */ }
        finally
        {
            // The device is shut down even when listing failed, so the camera is not left held
            // open for the capture reader.
            try { source?.Shutdown(); } catch { }
            source?.Dispose();
        }
        // Each mode once, the largest first, and the fastest first among equal sizes.
        return modes.Distinct().OrderByDescending(m => m.Width * m.Height).ThenByDescending(m => m.Fps).ToList();
    }
}
