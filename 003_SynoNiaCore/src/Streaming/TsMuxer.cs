/*
 * Packs each encoded video frame into 188-byte MPEG transport stream packets on one video PID.
 * Every keyframe is preceded by a PAT and PMT, and so is the first call. A frame gets a PES header
 * carrying PTS, plus DTS when the two differ. That header and the frame are then cut into packets,
 * with an adaptation field carrying the PCR in the first packet and stuffing in the last. Three
 * continuity counters live in the instance across calls, so one instance must serve one output
 * stream in order.
 */
using System.Buffers.Binary;

namespace SynoNia.Core.Streaming;

/// <summary>
/// H.264/H.265 Annex B access units into a transport stream: one video
/// pid, PAT and PMT on every keyframe, 188-byte packets.
/// </summary>
public sealed class TsMuxer
{
    public const int PacketSize = 188;

    /// <summary>
    /// The PAT points program 1 at this PID, and the PMT sent on it names VideoPid as both the PCR
    /// PID and the single elementary stream.
    /// </summary>
    const int PmtPid = 0x1000;
    const int VideoPid = 0x100;

    readonly byte _streamType;
    /// <summary>
    /// Each counter only grows; the low four bits are written into the packet header, so every PID
    /// counts 0 to 15 and wraps.
    /// </summary>
    int _ccPat;
    int _ccPmt;
    int _ccVideo;
    /// <summary>
    /// A single scratch packet is reused for each write, so Write is not reentrant on one instance.
    /// </summary>
    readonly byte[] _pkt = new byte[PacketSize];

    /// <summary>
    /// Stream type 0x24 marks HEVC and 0x1B marks H.264 in the PMT.
    /// </summary>
    public TsMuxer(StreamCodec codec) =>
        _streamType = codec == StreamCodec.Hevc ? (byte)0x24 : (byte)0x1B;

    public void Write(Stream output, ReadOnlySpan<byte> frame, long pts, long dts, bool key)
    {
        // Both counters at zero means nothing has been written yet, so a stream that opens on a
        // non-key frame still starts with tables.
        if (key || (_ccVideo == 0 && _ccPat == 0))
        {
            WriteTable(output, 0x0000, ref _ccPat, Pat());
            WriteTable(output, PmtPid, ref _ccPmt, Pmt());
        }

        // A 14-byte PES header carries PTS only; a 19-byte one carries PTS and DTS. Bytes 4 and 5
        // stay zero, leaving the PES length unbounded as the standard allows for video.
        var hasDts = dts != pts;
        var pes = new byte[9 + (hasDts ? 10 : 5)];
        pes[0] = 0x00;
        pes[1] = 0x00;
        pes[2] = 0x01;
        pes[3] = 0xE0;
        pes[4] = 0x00;
        pes[5] = 0x00;
        pes[6] = 0x80;
        pes[7] = (byte)(hasDts ? 0xC0 : 0x80);
        pes[8] = (byte)(hasDts ? 10 : 5);
        // The 4-bit prefix is 3 for a PTS followed by a DTS, 2 for a PTS alone, and 1 for the DTS.
        Timestamp(pes.AsSpan(9), hasDts ? 3 : 2, pts);
        if (hasDts) Timestamp(pes.AsSpan(14), 1, dts);

        // Example: a 1000-byte frame with PTS only gives a total of 1014. That is 176 bytes in the
        // first packet and 184 in each of the next four, making 912. The last 102 bytes take a
        // packet padded with an 82-byte adaptation field.
        var total = pes.Length + frame.Length;
        var off = 0;
        var first = true;
        while (off < total)
        {
            Array.Clear(_pkt);
            _pkt[0] = 0x47;
            _pkt[1] = (byte)((first ? 0x40 : 0) | (VideoPid >> 8));
            _pkt[2] = VideoPid & 0xFF;
            var payOff = 4;
            var left = total - off;
            // The first packet reserves 8 bytes: the length byte, the flags byte and six bytes of
            // PCR.
            var need = first ? 8 : 0;
            var cap = 184 - need;
            // When the rest is short, the adaptation field grows to pad the packet to exactly 188
            // bytes.
            if (left < cap)
            {
                need = 184 - left;
                cap = left;
            }
            if (need > 0)
            {
                _pkt[3] = (byte)(0x30 | (_ccVideo & 0x0F));
                // The length byte counts the bytes after itself; need 1 leaves just this byte with
                // value 0.
                _pkt[4] = (byte)(need - 1);
                if (need >= 2)
                {
                    var flags = (byte)0;
                    if (first) flags |= 0x10;
                    if (first && key) flags |= 0x40;
                    _pkt[5] = flags;
                    var o = 6;
                    // The PCR base is the DTS on the 90 kHz clock, with its extension left at
                    // zero.
                    if (first && need >= 8)
                    {
                        var pcr = dts;
                        _pkt[o++] = (byte)(pcr >> 25);
                        _pkt[o++] = (byte)(pcr >> 17);
                        _pkt[o++] = (byte)(pcr >> 9);
                        _pkt[o++] = (byte)(pcr >> 1);
                        _pkt[o++] = (byte)(((pcr & 1) << 7) | 0x7E);
                        _pkt[o++] = 0x00;
                    }
                    else if (first)
                    {
                        _pkt[5] = (byte)(flags & ~0x10);
                    }
                    while (o < 4 + need) _pkt[o++] = 0xFF;
                }
                payOff = 4 + need;
            }
            else
            {
                _pkt[3] = (byte)(0x10 | (_ccVideo & 0x0F));
            }
            _ccVideo++;

            var n = Math.Min(cap, total - off);
            for (var i = 0; i < n; i++)
            {
                _pkt[payOff + i] = off < pes.Length ? pes[off] : frame[off - pes.Length];
                off++;
            }
            output.Write(_pkt);
            first = false;
        }
    }

    /// <summary>
    /// Spreads a 33-bit timestamp over 5 bytes: the prefix and bits 32–30, then 29–15, then 14–0,
    /// each group closed by a marker bit set to 1.
    /// </summary>
    static void Timestamp(Span<byte> b, int marker, long ts)
    {
        ts &= 0x1FFFFFFFFL;
        b[0] = (byte)((marker << 4) | ((int)(ts >> 29) & 0x0E) | 0x01);
        b[1] = (byte)(ts >> 22);
        b[2] = (byte)(((ts >> 14) & 0xFE) | 0x01);
        b[3] = (byte)(ts >> 7);
        b[4] = (byte)(((ts << 1) & 0xFE) | 0x01);
    }

    byte[] Pat() => Section(0x00, 0x0001, [0x00, 0x01, 0xF0, 0x00]);

    /// <summary>
    /// The PCR PID, then program info length 0, then one stream entry with info length 0.
    /// </summary>
    byte[] Pmt() => Section(0x02, 0x0001,
    [
        0xE1, 0x00,
        0xF0, 0x00,
        _streamType, (byte)(0xE0 | (VideoPid >> 8)), (byte)(VideoPid & 0xFF), 0xF0, 0x00,
    ]);

    static byte[] Section(byte tableId, int extension, byte[] body)
    {
        // The section length counts the 5 bytes after it, the body and the 4-byte CRC; the 3
        // header bytes come on top.
        var len = 5 + body.Length + 4;
        var s = new byte[3 + len];
        s[0] = tableId;
        s[1] = (byte)(0xB0 | (len >> 8));
        s[2] = (byte)len;
        s[3] = (byte)(extension >> 8);
        s[4] = (byte)extension;
        s[5] = 0xC1;
        s[6] = 0x00;
        s[7] = 0x00;
        body.CopyTo(s, 8);
        var crc = Crc32(s.AsSpan(0, s.Length - 4));
        s[s.Length - 4] = (byte)(crc >> 24);
        s[s.Length - 3] = (byte)(crc >> 16);
        s[s.Length - 2] = (byte)(crc >> 8);
        s[s.Length - 1] = (byte)crc;
        return s;
    }

    void WriteTable(Stream output, int pid, ref int cc, byte[] section)
    {
        // The 0xFF fill stuffs the packet after the section. The pointer field 0 and the
        // payload-start bit put the section right after byte 4, and it must fit within 183 bytes.
        Array.Fill(_pkt, (byte)0xFF);
        _pkt[0] = 0x47;
        _pkt[1] = (byte)(0x40 | (pid >> 8));
        _pkt[2] = (byte)pid;
        _pkt[3] = (byte)(0x10 | (cc++ & 0x0F));
        _pkt[4] = 0x00;
        section.CopyTo(_pkt, 5);
        output.Write(_pkt);
    }

    /// <summary>
    /// The CRC runs MSB-first with polynomial 0x04C11DB7, starts from all ones and is not inverted
    /// at the end, as MPEG-2 sections require.
    /// </summary>
    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= (uint)b << 24;
            for (var i = 0; i < 8; i++)
                crc = (crc & 0x80000000u) != 0
                    ? (crc << 1) ^ 0x04C11DB7u
                    : crc << 1;
        }
        return crc;
    }
}
