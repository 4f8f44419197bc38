/*
 * Runs a one-shot hardware probe with no window and writes a text report to one file. It records
 * CPU topology, per-CPU load measured over one second, RAM and VRAM, the foreground process, this
 * process's affinity and the number of windowed processes. It returns 0 when every step finishes,
 * or 1 after writing what was gathered plus the exception.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using SynoNia.Core.Pinning;
using SynoNia.Core.Telemetry;
using SynoNia.Win32;

namespace SynoNia.Services;

/// <summary>
/// Headless verification: prints every hardware signal the app will show, including
/// explicit error lines, and always writes the file.
/// </summary>
public static class SelfTest
{
    public static int Run(string outPath)
    {
        var sb = new StringBuilder();
        try
        {
            var topo = LogicalProcessorInfo.Detect();
            sb.AppendLine($"Logical CPUs: {topo.LogicalCpuCount}  AllMask=0x{topo.AllCpusMask:X}  CanPin={topo.CanPin} {topo.WhyCannotPin}");
            foreach (var ccd in topo.Ccds)
            {
                // L3 is shifted by 20 bits to print megabytes (100663296 >> 20 = 96). vcache is
                // false for every CCD when topo.VCacheCcd is null.
                sb.AppendLine($"  CCD{ccd.Index}: cpus {ccd.FirstCpu}-{ccd.LastCpu} mask=0x{ccd.Mask:X} L3={ccd.L3Bytes >> 20} MB cores={ccd.PhysicalCores} vcache={topo.VCacheCcd?.Index == ccd.Index}");
            }

            var pdh = new PdhCounterSource();
            pdh.ReadCpus();                                  // prime deltas for load/frequency
            System.Threading.Thread.Sleep(1000);
            // This read comes one second after the priming read, so each load figure covers that
            // second.
            var rows = pdh.ReadCpus();
            sb.AppendLine($"Counters available: {pdh.Available}, rows={rows.Count}");
            foreach (var r in rows)
                sb.AppendLine($"  cpu{r.Cpu}: {r.LoadPercent:F1}% parked={r.Parked}");

            var (ramUsed, ramTotal) = pdh.ReadRam();
            var (vramUsed, vramTotal) = pdh.ReadVram();
            // Missing VRAM values print as 0, giving 0/0 MB instead of an exception.
            sb.AppendLine($"RAM {ramUsed >> 20}/{ramTotal >> 20} MB   VRAM {(vramUsed ?? 0) >> 20}/{(vramTotal ?? 0) >> 20} MB");

            var fg = new ForegroundWindow();
            sb.AppendLine($"Foreground pid: {fg.ForegroundPid()}");
            var pc = new Kernel32ProcessControl();
            // Other running instances with the same process name are listed here too.
            foreach (var a in pc.FindByName(Process.GetCurrentProcess().ProcessName))
                sb.AppendLine($"Self affinity: pid {a.Pid} mask=0x{a.Mask:X} err={a.Error}");

            sb.AppendLine($"Windowed processes: {ProcessLister.ListWindowed().Count}");

            File.WriteAllText(outPath, sb.ToString());
            return 0;
        }
        catch (Exception ex)
        {
            sb.AppendLine("FAILED: " + ex);
            File.WriteAllText(outPath, sb.ToString());
            return 1;
        }
    }
}
