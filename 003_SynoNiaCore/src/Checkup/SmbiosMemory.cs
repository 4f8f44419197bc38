namespace SynoNia.Core.Checkup;

/// <summary>
/// The RSMB blob from GetSystemFirmwareTable('RSMB', 0): a four-byte header (Used20CallingMethod,
/// MajorVersion, MinorVersion, DmiRevision), a LE Length, then the structure stream.
/// Memory Device is type 17; a Size (0Ch) of 0 means an empty slot. Its Speed (15h, a WORD) is
/// what each module is RATED for, and its Configured Memory Speed (20h, a WORD) is what the memory
/// controller is RUNNING it at; 0 means unknown.
/// </summary>
public static class SmbiosMemory
{
    public static IReadOnlyList<MemoryModule> Parse(ReadOnlySpan<byte> rsmb)
    {
        var modules = new List<MemoryModule>();
        // Fewer than eight bytes cannot hold the header and Length, so the result is an empty
        // list.
        if (rsmb.Length < 8)
        {
            return modules;
        }

        // The Length comes from the blob and may be negative or too big; it is clamped to what the
        // span holds, so a claim of 1000 bytes in a 600-byte blob reads 592.
        var length = BitConverter.ToInt32(rsmb.Slice(4, 4));
        var data = rsmb.Slice(8, Math.Clamp(length, 0, rsmb.Length - 8));
        var i = 0;
        while (i + 4 <= data.Length)
        {
            var type = data[i];
            var fLen = data[i + 1];
            // A formatted part under four bytes or running past the data means the stream is
            // broken, and the walk stops instead of guessing.
            if (fLen < 4 || i + fLen > data.Length)
            {
                break;
            }

            var fmt = data.Slice(i, fLen);
            var next = i + fLen;
            var end = next;
            // The string set ends at the first double zero; for a structure with no strings this
            // is the two zeros right after the formatted part.
            while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
            {
                end++;
            }

            // fLen above 33 makes sure the WORD at offset 32 lies inside the formatted part; an
            // empty slot (Size 0) is skipped.
            if (type == 17 && fLen > 33 && BitConverter.ToUInt16(fmt.Slice(12, 2)) != 0)
            {
                var rated = BitConverter.ToUInt16(fmt.Slice(21, 2));
                var configured = BitConverter.ToUInt16(fmt.Slice(32, 2));
                var part = StringAt(data.Slice(next, Math.Max(0, end - next)), fmt[26]).Trim();
                // A module whose running speed is unknown (0) is left out, even though it is
                // installed.
                if (configured > 0)
                {
                    modules.Add(new MemoryModule(configured, rated, part));
                }
            }

            // Type 127 is the end-of-table marker.
            if (type == 127)
            {
                break;
            }

            // Skips the double zero; clamping keeps i from going past a final set that has no
            // terminator.
            i = Math.Min(end + 2, data.Length);
        }

        return modules;
    }

    private static string StringAt(ReadOnlySpan<byte> strings, int index)
    {
        if (index <= 0)
        {
            return "";
        }

        int idx = 1, start = 0;
        // p may equal the length so the last string counts even without a trailing zero; string 1
        // is the first one, and 0 means "no string".
        for (var p = 0; p <= strings.Length; p++)
        {
            if (p >= strings.Length || strings[p] == 0)
            {
                if (idx == index)
                {
                    return System.Text.Encoding.ASCII.GetString(strings.Slice(start, p - start));
                }

                idx++;
                start = p + 1;
            }
        }

        return "";
    }

    // The speed written INTO A PART NUMBER is the rating, not the frequency. Every standard grade,
    // as well as every rated speed a shipping kit is sold at, is in the table.
    private static readonly HashSet<int> KnownSpeeds =
    [
        2133, 2400, 2666, 2800, 2933, 3000, 3200, 3333, 3400, 3466, 3600,
        3733, 3800, 4000, 4133, 4266, 4400, 4600, 4800, 5000, 5200, 5400,
        5600, 5800, 6000, 6200, 6400, 6600, 6800, 7000, 7200, 7400, 7600,
        7800, 8000, 8200, 8400, 8800,
    ];

    /// <summary>The rating printed inside a part number, or 0 when none is there.</summary>
    public static int RatedFromPartNumber(string partNumber)
    {
        var i = 0;
        while (i < partNumber.Length)
        {
            if (!char.IsAsciiDigit(partNumber[i]))
            {
                i++;
                continue;
            }

            var start = i;
            while (i < partNumber.Length && char.IsAsciiDigit(partNumber[i]))
            {
                i++;
            }

            // Only runs of exactly four digits count, so "32000" or "320" are never taken for
            // 3200, and any four digits not in KnownSpeeds are passed over.
            if (i - start == 4 && int.TryParse(partNumber.AsSpan(start, 4), out var n) && KnownSpeeds.Contains(n))
            {
                return n;
            }
        }

        return 0;
    }
}
