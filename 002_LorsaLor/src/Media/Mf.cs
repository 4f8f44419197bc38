using Vortice.MediaFoundation;

namespace LorsaLor.Media;

/// <summary>
/// Media Foundation for the whole process: started once, and the short names of the video formats
/// it reports.
/// </summary>
public static class Mf
{
    private static readonly object Gate = new();
    private static bool _started;

    /// <summary>Starts Media Foundation the first time it is asked; later calls do nothing.</summary>
    public static void Start()
    {
        lock (Gate)
        {
            if (_started) return;
            MediaFactory.MFStartup().CheckError();
            _started = true;
        }
    }

    /// <summary>
    /// Video subtypes are a FOURCC in the first four bytes of {XXXXXXXX-0000-0010-8000-00AA00389B71}.
    /// The uncompressed RGB ones carry a D3DFORMAT number there instead.
    /// </summary>
    private static readonly byte[] Base = new Guid("00000000-0000-0010-8000-00aa00389b71").ToByteArray();

    /// <summary>
    /// The name a video subtype goes by: its FOURCC ("NV12", "YUY2", "MJPG", "H264", "HEVC"), "RGB24",
    /// "ARGB32" or "RGB32" for the RGB ones, and the GUID itself for anything else.
    /// </summary>
    public static string SubtypeName(Guid subtype)
    {
        var bytes = subtype.ToByteArray();
        if (!bytes.AsSpan(4).SequenceEqual(Base.AsSpan(4))) return subtype.ToString();
        switch (BitConverter.ToUInt32(bytes, 0))
        {
            case 20: return "RGB24";
            case 21: return "ARGB32";
            case 22: return "RGB32";
        }
        // A FOURCC is four printable characters, such as 'N','V','1','2'; trailing spaces are dropped.
        if (bytes[..4].Any(b => b is < 0x20 or > 0x7E)) return subtype.ToString();
        return System.Text.Encoding.ASCII.GetString(bytes, 0, 4).TrimEnd();
    }
}
