/*
 * Converts `CpuSensors` to and from a flat JSON document whose keys are the `CpuSensorsDoc`
 * property names, so `Serialize` output can be read back by `Parse`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SynoNia.Core.Telemetry;

public static class CpuSensorsJson
{
    public static CpuSensors? Parse(string json)
    {
        // Only a JSON number counts; a missing key or a quoted number like "5" gives null.
        static double? Num(JsonElement g, string key) =>
            g.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Without a parsable "at" the whole document is rejected; a non-string "at" throws and
            // lands in the catch.
            if (!root.TryGetProperty("at", out var ate) ||
                !DateTimeOffset.TryParse(ate.GetString(), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var at)) return null;
            // Cores stay null when the array is absent, unlike an empty array, which gives an
            // empty list.
            List<CpuCoreReading>? cores = null;
            if (root.TryGetProperty("cores", out var ce) && ce.ValueKind == JsonValueKind.Array)
            {
                cores = new List<CpuCoreReading>();
                foreach (var c in ce.EnumerateArray())
                {
                    var ci = Num(c, "i");
                    // Entries with no numeric "i" are dropped, and the cast truncates, so 2.7
                    // becomes core 2.
                    if (ci is null) continue;
                    cores.Add(new CpuCoreReading((int)ci.Value, Num(c, "tempC"), Num(c, "mhz")));
                }
            }
            return new CpuSensors(at, Num(root, "cpuTempC"), Num(root, "cpuPowerW"),
                Str(root, "source") ?? "", Str(root, "error"), Num(root, "cpuPowerLimitW"), cores);
        }
        catch { return null; }
    }

    internal static string? Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// NaN and infinities become null, so the serializer writes null instead of a non-finite
    /// number.
    /// </summary>
    internal static double? Finite(double? v) => v is { } d && double.IsFinite(d) ? d : null;

    public static string Serialize(CpuSensors s) => JsonSerializer.Serialize(new CpuSensorsDoc(
        s.At.ToString("o"),
        Finite(s.PackageTempC),
        Finite(s.PackagePowerWatts),
        Finite(s.PackagePowerLimitWatts),
        s.Source,
        s.Error,
        s.Cores?.Select(c => new CpuCoreDoc(c.Index, Finite(c.TempC), Finite(c.Mhz))).ToArray()
    ), CoreJson.Default.CpuSensorsDoc);
}

public sealed record CpuSensorsDoc(
    string at,
    double? cpuTempC,
    double? cpuPowerW,
    double? cpuPowerLimitW,
    string source,
    string? error,
    CpuCoreDoc[]? cores);
