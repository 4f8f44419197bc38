namespace SynoNia.Core.Games;

/// <summary>Reads just the pixel dimensions out of an image header — PNG and JPEG are all Steam
/// ships. There's no point decoding the whole thing just to learn it's a 616x353 capsule.</summary>
public static class ImageSize
{
    public static bool TryRead(string path, out int width, out int height)
    {
        width = height = 0;
        try
        {
            using var s = File.OpenRead(path);
            var head = new byte[32];
            int n = s.Read(head, 0, head.Length);
            // PNG: 8-byte signature, then the IHDR chunk (length, "IHDR", then width and height).
            if (n >= 24 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47)
            {
                // PNG stores width and height big-endian at byte offsets 16 and 20; bytes 00 00 02
                // 68 give 616.
                width = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                // A zero or negative dimension means a corrupt header, and is reported the same as
                // unreadable.
                return width > 0 && height > 0;
            }
            // JPEG: walk markers to the first start-of-frame, which carries the dimensions.
            if (n >= 4 && head[0] == 0xFF && head[1] == 0xD8)
            {
                // Skip the two-byte SOI so the marker walk starts at the first segment.
                s.Position = 2;
                return TryReadJpeg(s, out width, out height);
            }
        }
        catch { /* unreadable is just "no size" */ }
        return false;
    }

    private static bool TryReadJpeg(Stream s, out int width, out int height)
    {
        width = height = 0;
        var len = new byte[2];
        var frame = new byte[5];
        // Tracks the previous byte so a marker is recognised only as FF followed by a byte other
        // than FF or 00.
        int prev = -1;
        while (true)
        {
            int b = s.ReadByte();
            if (b < 0) return false;
            // Markers are FF-prefixed (FF FF is fill, and FF 00 is stuffed data).
            if (prev == 0xFF && b != 0xFF && b != 0x00)
            {
                int marker = b;
                prev = -1;
                if (marker == 0xD8) continue;                                   // SOI
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) continue; // no-data markers
                // Reaching EOI before any start-of-frame means there are no dimensions to find.
                if (marker == 0xD9) return false;                               // EOI before any frame
                if (s.Read(len, 0, 2) != 2) return false;
                // The segment length is big-endian and counts its own two bytes, hence the minus 2
                // when skipping.
                int segLen = (len[0] << 8) | len[1];
                // C4, C8 and CC share the SOF range but are not frames, so they are skipped like
                // any other segment.
                bool isSof = marker is >= 0xC0 and <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (isSof)
                {
                    // 1 byte precision, then 2-byte height and 2-byte width.
                    if (s.Read(frame, 0, 5) != 5) return false;
                    // Frame bytes are precision, height, then width, so height comes before width
                    // here.
                    height = (frame[1] << 8) | frame[2];
                    width = (frame[3] << 8) | frame[4];
                    return width > 0 && height > 0;
                }
                // Seeking past the end does not throw; the next ReadByte returns -1 and the walk
                // ends false.
                s.Position += segLen - 2;
            }
            else prev = b;
        }
    }
}
