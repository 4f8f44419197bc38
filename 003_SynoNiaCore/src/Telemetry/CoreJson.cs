using System.Text.Json.Serialization;
using SynoNia.Core.Checkup;
using SynoNia.Core.Frames;

namespace SynoNia.Core.Telemetry;

[JsonSerializable(typeof(CpuSensorsDoc))]
[JsonSerializable(typeof(AdminResult))]
[JsonSerializable(typeof(FramesDoc))]
[JsonSerializable(typeof(FramesWantDoc))]
public sealed partial class CoreJson : JsonSerializerContext;
