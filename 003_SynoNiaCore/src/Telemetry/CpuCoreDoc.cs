using System.Text.Json.Serialization;

namespace SynoNia.Core.Telemetry;

/// <summary>Per-core entry with index, temperature and clock.</summary>
public sealed record CpuCoreDoc(
    [property: JsonPropertyName("i")] int i,
    [property: JsonPropertyName("tempC")] double? tempC,
    [property: JsonPropertyName("mhz")] double? mhz);
