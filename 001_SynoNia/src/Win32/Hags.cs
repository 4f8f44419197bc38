using System.Runtime.InteropServices;

namespace SynoNia.Win32;

/// <summary>Whether the machine runs hardware-accelerated GPU scheduling
/// (HAGS), read from the GPU scheduler's own adapter caps:
/// D3DKMTQueryAdapterInfo with KMTQAITYPE_WDDM_2_7_CAPS (70).</summary>
public static class Hags
{
    const int Wddm27Caps = 70;

    [StructLayout(LayoutKind.Sequential)]
    struct EnumAdapters2
    {
        public uint Count;
        /// <summary>
        /// Allocated here and filled by the second enumerate call.
        /// </summary>
        public nint Adapters;   // D3DKMT_ADAPTERINFO*, filled
    }
    [StructLayout(LayoutKind.Sequential)]
    struct AdapterInfo { public uint Handle; public Luid Luid; public uint Sources; public int PrecisePresent; }
    [StructLayout(LayoutKind.Sequential)]
    struct Luid { public uint Low; public int High; }
    [StructLayout(LayoutKind.Sequential)]
    struct QueryAdapterInfo { public uint Handle; public int Type; public nint Data; public uint Size; }
    [StructLayout(LayoutKind.Sequential)]
    struct CloseAdapter { public uint Handle; }

    [DllImport("gdi32.dll")]
    static extern int D3DKMTEnumAdapters2(ref EnumAdapters2 e);
    [DllImport("gdi32.dll")]
    static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfo q);
    [DllImport("gdi32.dll")]
    static extern int D3DKMTCloseAdapter(ref CloseAdapter c);

    /// <summary>Caps bit 0 (supported) on any adapter, and bits 0 and 1 (supported and
    /// enabled) together on any adapter; null when no adapter's caps are readable.</summary>
    public static (bool? supported, bool? enabled) Read()
    {
        var enum2 = new EnumAdapters2();
        const int maxAdapters = 64;
        // First call, with no buffer, reports the count.
        if (D3DKMTEnumAdapters2(ref enum2) != 0 || enum2.Count > maxAdapters || enum2.Count == 0)
            return (null, null);

        var adapterSize = Marshal.SizeOf<AdapterInfo>();
        // One AdapterInfo slot per adapter reported by the first call.
        enum2.Adapters = Marshal.AllocHGlobal(adapterSize * (int)enum2.Count);
        var data = Marshal.AllocHGlobal(sizeof(uint));
        try
        {
            // The second call fills the buffer. A failure here also gives null.
            if (D3DKMTEnumAdapters2(ref enum2) != 0) return (null, null);
            bool supported = false, enabled = false, answered = false;
            for (int i = 0; i < enum2.Count; i++)
            {
                var ad = Marshal.PtrToStructure<AdapterInfo>(enum2.Adapters + i * adapterSize);
                // Each query starts from a zeroed word.
                Marshal.WriteInt32(data, 0);
                var q = new QueryAdapterInfo { Handle = ad.Handle, Type = Wddm27Caps, Data = data, Size = sizeof(uint) };
                if (D3DKMTQueryAdapterInfo(ref q) == 0)
                {
                    // Set once any adapter answers, whatever its caps.
                    answered = true;
                    int caps = Marshal.ReadInt32(data);
                    // Bit 0 is "supported", bit 1 "enabled". Example: caps 0x3 gives both; 0x1 gives
                    // supported only; 0x2 gives neither, because bit 1 counts only with bit 0.
                    bool can = (caps & 0x1) != 0;
                    supported |= can;
                    enabled |= can && (caps & 0x2) != 0;
                }
                // Every adapter handle is closed, whether or not its query succeeded.
                var close = new CloseAdapter { Handle = ad.Handle };
                D3DKMTCloseAdapter(ref close);
            }
            return answered ? (supported, enabled) : (null, null);   // no adapter answered
        }
        finally
        {
            // Both buffers are freed on every return after allocation.
            Marshal.FreeHGlobal(data);
            Marshal.FreeHGlobal(enum2.Adapters);
        }
    }
}
