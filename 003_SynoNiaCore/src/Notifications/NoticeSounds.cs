namespace SynoNia.Core.Notifications;

/// <summary>
/// The Id is the key that gets stored and looked up; the Name is only the text shown for it.
/// </summary>
public sealed record NoticeSound(string Id, string Name)
{
    // "windows" = the sound Windows itself picked; "none" = silence.
    // Everything else is a bundled WAV.
    public bool IsFile => Id is not ("windows" or "none");
}

public static class NoticeSounds
{
    /// <summary>
    /// ById falls back to this entry, so it must always stay in All or First throws.
    /// </summary>
    public const string Default = "chime";
    /// <summary>The mention alert's own sound.</summary>
    public const string MentionDefault = "mention";

    /// <summary>
    /// Ids must stay unique, since ById takes the first match and any later duplicate is never
    /// reached.
    /// </summary>
    public static IReadOnlyList<NoticeSound> All { get; } =
    [
        new("chime", "Chime (two notes up)"),
        new("ping", "Ping (one bright note)"),
        new("pop", "Pop (short)"),
        new("soft", "Soft (two gentle notes)"),
        new("mention", "Mention (three notes up, louder)"),
        new("windows", "Windows' own notification sound"),
        new("none", "No sound"),
    ];

    /// <summary>
    /// An unknown or removed id, such as an old setting, gives the default sound instead of null.
    /// </summary>
    public static NoticeSound ById(string id) =>
        All.FirstOrDefault(s => s.Id == id) ?? All.First(s => s.Id == Default);

    /// <summary>
    /// A copy of one WAV with its samples scaled to a volume: the volume
    /// fraction is squared first, following perceived loudness. Only 16-bit
    /// PCM WAVs below 100 % are scaled; anything else comes back as an
    /// unchanged copy.
    /// </summary>
    public static byte[] AtVolume(byte[] wav, int percent)
    {
        // Out-of-range input is pulled into 0..100, so 150 plays at full volume and -5 plays
        // silent.
        percent = Math.Clamp(percent, 0, 100);
        // The clone means the caller's buffer is never changed, even on the early returns.
        var data = (byte[])wav.Clone();
        // 44 bytes is the smallest header that holds RIFF, WAVE, a 16-byte fmt chunk and a data
        // header; anything shorter comes back unchanged.
        if (percent == 100 || data.Length < 44 || !Tag(data, 0, "RIFF") || !Tag(data, 8, "WAVE"))
            return data;
        int format = 0, bits = 0;
        // Chunks start after the 12-byte RIFF header, which is the tag, the size and the WAVE tag.
        int at = 12;
        while (at + 8 <= data.Length)
        {
            int size = BitConverter.ToInt32(data, at + 4);
            // A negative or overlong chunk size stops the walk, and the copy comes back unscaled
            // rather than reading past the end.
            if (size < 0 || at + 8 + size > data.Length)
                break;
            // A fmt chunk shorter than 16 bytes has no bits field at offset 22, so it is skipped.
            if (Tag(data, at, "fmt ") && size >= 16)
            {
                format = BitConverter.ToInt16(data, at + 8);
                bits = BitConverter.ToInt16(data, at + 22);
            }
            else if (Tag(data, at, "data"))
            {
                // If the data chunk comes before any fmt chunk, format is still 0 and the sound
                // comes back unscaled.
                if (format != 1 || bits != 16)
                    return data;
                // The fraction is squared, so 50 % scales samples by 0.25 and 80 % scales them by
                // 0.64.
                double factor = percent / 100.0 * (percent / 100.0);
                // The i + 1 bound skips a last odd byte, so a sample is never read half outside
                // the chunk.
                for (int i = at + 8; i + 1 < at + 8 + size; i += 2)
                {
                    // The factor is at most 1, so the scaled value always fits back into a signed
                    // 16-bit sample.
                    int scaled = (int)Math.Round(BitConverter.ToInt16(data, i) * factor);
                    // Samples are written back little-endian, low byte first, the way BitConverter
                    // read them on x86 and x64.
                    data[i] = (byte)(scaled & 0xFF);
                    data[i + 1] = (byte)((scaled >> 8) & 0xFF);
                }
                return data;
            }
            // Chunks are padded to an even length, so a 17-byte chunk moves the walk on by 8 + 17
            // + 1 = 26 bytes.
            at += 8 + size + (size & 1);
        }
        return data;
    }

    /// <summary>
    /// The tag is compared char by char against raw bytes, which only works for ASCII tags.
    /// </summary>
    private static bool Tag(byte[] b, int at, string tag) =>
        at + 4 <= b.Length && b[at] == tag[0] && b[at + 1] == tag[1] && b[at + 2] == tag[2] && b[at + 3] == tag[3];
}
