using System.Text.Json.Serialization;

namespace SynoNia.Core.Overlay;

/// <summary>
/// What the overlay can put up, where, and in what order.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OverlayItem>))]
public enum OverlayItem { FrameGen, Fps, FgFps, Frametime, CpuTemp, GpuTemp, CpuPower, GpuPower, CpuUsage, GpuUsage, Ram, Vram, Bound }

/// <summary>
/// These enums serialise by name, so renaming a member breaks saved settings, while reordering does
/// not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OverlayStyle>))]
public enum OverlayStyle { Card, List, Strip, Minimal }

[JsonConverter(typeof(JsonStringEnumConverter<OverlayAnchor>))]
public enum OverlayAnchor { TopLeft, TopCenter, TopRight, MiddleLeft, Center, MiddleRight, BottomLeft, BottomCenter, BottomRight }

/// <summary>While a game runs only, or on all the time.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<OverlayShow>))]
public enum OverlayShow { WhileGameRuns, Always }

/// <summary>What colour a reading's value wears.</summary>
public enum Level { Normal, Warn, Hot, Accent, Accent2 }
