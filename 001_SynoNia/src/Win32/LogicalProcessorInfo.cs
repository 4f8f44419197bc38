/*
 * Detects this machine's processor layout with GetLogicalProcessorInformationEx and hands the raw
 * records to CpuTopology.Parse. It uses two calls: the first asks for the size, the second fills a
 * buffer of that size.
 */
using System.Runtime.InteropServices;
using SynoNia.Core.Topology;

namespace SynoNia.Win32;

/// <summary>This PC's processor layout from GetLogicalProcessorInformationEx, parsed by Core.</summary>
public static class LogicalProcessorInfo
{
    private const int RelationAll = 0xFFFF;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, nint buffer, ref uint length);

    public static Topology Detect()
    {
        uint length = 0;
        // With no buffer the call fails and only writes the size it needs; a length still 0 means
        // no size could be reported.
        GetLogicalProcessorInformationEx(RelationAll, 0, ref length);
        if (length == 0) throw new InvalidOperationException("the processor layout could not be read (error " + Marshal.GetLastWin32Error() + ")");
        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationAll, buffer, ref length))
                throw new InvalidOperationException("the processor layout could not be read (error " + Marshal.GetLastWin32Error() + ")");
            // The records are copied into a managed array, so the unmanaged buffer is freed in the
            // finally whatever Parse does.
            var bytes = new byte[length];
            Marshal.Copy(buffer, bytes, 0, (int)length);
            return CpuTopology.Parse(bytes, Environment.ProcessorCount);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
