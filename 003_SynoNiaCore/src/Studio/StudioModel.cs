using System.Text.Json;
using System.Text.Json.Serialization;

namespace SynoNia.Core.Studio;

/// <summary>The output picture. 16:9 1080p at 60 fps is the default.</summary>
public sealed class StudioCanvas
{
	public int Width { get; set; } = 1920;
	public int Height { get; set; } = 1080;
	public int Fps { get; set; } = 60;
}

/// <summary>
/// One piece of picture or sound the user added. A source can sit in any number of
/// scenes, because people add a logo or a webcam once and then use it in several scenes.
/// </summary>
public sealed class StudioSource
{
	public string Id { get; set; } = "";
	public SourceKind Kind { get; set; }
	public string Name { get; set; } = "";

	/// <summary>
	/// Only what this kind of source needs: path, width, height, text, font and so on.
	/// </summary>
	public Dictionary<string, string> Settings { get; set; } = new();

	/// <summary>True once the user has typed a name.</summary>
	public bool NamedByUser { get; set; }

	/// <summary>
	/// A missing key returns the fallback, but a key present with an empty value returns "".
	/// </summary>
	public string Get(string key, string fallback = "") =>
		Settings.TryGetValue(key, out var v) ? v : fallback;

	/// <summary>
	/// Whole numbers only, read with the invariant culture so the machine's locale does
	/// not change what a setting means.
	/// </summary>
	public int GetInt(string key, int fallback) =>
		int.TryParse(Get(key), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v)
			? v
			: fallback;

}

/// <summary>Pixels cut from each edge, so the displayed picture is the rectangle between them.</summary>
public readonly record struct Crop(int Left, int Top, int Right, int Bottom);

/// <summary>A border and a shape for one layer. Null everywhere it is not needed.</summary>
public sealed class LayerFrame
{
	/// <summary>
	/// Normalize clamps this to 0 to 50 and a NaN back to 12.
	/// </summary>
	public double RadiusPct { get; set; } = 12;
	public string BorderColor { get; set; } = "#FFFFFF";
	/// <summary>
	/// Normalize clamps this to 0 to 40 pixels.
	/// </summary>
	public double BorderPx { get; set; }
	public FrameShape Shape { get; set; }
}


/// <summary>
/// Green (or any colour) out of a layer.
/// </summary>
public sealed class ChromaKey
{
	public bool On { get; set; }
	public string Color { get; set; } = "#00FF00";

	/// <summary>0-1. How far from the key colour a pixel may be and still count.</summary>
	public double Similarity { get; set; } = 0.4;

	/// <summary>0-1. How soft the edge of what counts is.</summary>
	public double Smoothness { get; set; } = 0.08;

	/// <summary>0-1. How much of the green is taken back off the edges of the subject.</summary>
	public double Spill { get; set; } = 0.1;
}

/// <summary>
/// Colour fixes for one layer, the plain sliders other apps have. Zero is neutral for
/// every value.
/// </summary>
public sealed class PictureAdjust
{
	public double Brightness { get; set; }
	public double Contrast { get; set; }
	public double Saturation { get; set; }
	public double Gamma { get; set; }
	public double Warmth { get; set; }
	public double Sharpness { get; set; }

	/// <summary>
	/// Exact equality with zero, so a slider left at 0.0001 makes the picture count as adjusted.
	/// </summary>
	public bool IsNeutral =>
		Brightness == 0 && Contrast == 0 && Saturation == 0 && Gamma == 0 && Warmth == 0 && Sharpness == 0;
}

/// <summary>
/// How much a layer is magnified, and from where. Factor 1 is no zoom.
/// </summary>
public sealed class LayerZoom
{
	/// <summary>
	/// Values at or below about 1.0001 are treated as no zoom by Window.
	/// </summary>
	public double Factor { get; set; } = 1;
	public double X { get; set; } = 0.5;
	public double Y { get; set; } = 0.5;

	/// <summary>
	/// The window a zoom looks through on one axis: the span a0 to a1 shrunk by z, placed
	/// by c (0 at the start, 1 at the end). A factor of about 1 or less leaves the span whole.
	/// </summary>
	public static (double L, double R) Window(double a0, double a1, double z, double c)
	{
		// The small tolerance keeps a factor that drifted just over 1 from producing a sub-pixel
		// window.
		if (z <= 1.0001)
		{
			return (a0, a1);
		}
		// Example: span 0 to 1920, z = 2, c = 0.5 gives width 960, left 0 + 0.5 × 960 = 480,
		// window 480 to 1440.
		var width = (a1 - a0) / z;
		// c is clamped so the window never leaves the span, whatever centre is stored.
		var left = a0 + Math.Clamp(c, 0, 1) * (a1 - a0 - width);
		return (left, left + width);
	}
}

/// <summary>One layer in a scene, placed on the canvas.</summary>
public sealed class SceneItem
{
	public string Id { get; set; } = "";
	public string SourceId { get; set; } = "";
	public double X { get; set; }
	public double Y { get; set; }
	public double Width { get; set; }
	public double Height { get; set; }
	public Crop Crop { get; set; }
	/// <summary>
	/// Visible defaults to true, so a file that omits it loads the layer as shown.
	/// </summary>
	public bool Visible { get; set; } = true;
	public bool Locked { get; set; }
	public LayerFrame? Frame { get; set; }
	public bool Mirror { get; set; }

	/// <summary>
	/// Left out of the file when nobody turned it on, so most layers do not carry keys
	/// nobody set.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public ChromaKey? Key { get; set; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public PictureAdjust? Picture { get; set; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public LayerZoom? Zoom { get; set; }

	/// <summary>
	/// The filters on this layer, in order and each one feeding the next. The old look already in
	/// this file is taken into the chain on load, so nothing saved before stops
	/// looking the same.
	/// </summary>
	public List<LayerFilter> Filters { get; set; } = new();

	/// <summary>
	/// The folder a layer sits inside. Empty is the root.
	/// </summary>
	public string FolderId { get; set; } = "";
}

/// <summary>
/// One scene: its layers, bottom first, and its folders.
/// </summary>
public sealed class Scene
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public List<SceneItem> Items { get; set; } = new();

	/// <summary>
	/// The folders in this scene. Order here is irrelevant: the tree order comes from where
	/// the entries sit in Items, the way a real layer list stacks. Old files have none.
	/// </summary>
	public List<LayerFolder> Folders { get; set; } = new();
}

/// <summary>What the cut to a new scene looks like, and how long it takes.</summary>
public sealed class StudioTransition
{
	public TransitionKind Kind { get; set; } = TransitionKind.Fade;
	public int Ms { get; set; } = 300;
}

/// <summary>One row of the mixer: a thing that makes sound and how loud it is.</summary>
public sealed class AudioChannel
{
	public string Id { get; set; } = "";
	public AudioKind Kind { get; set; }
	/// <summary>
	/// Normalize clamps this to -60 to +12 dB.
	/// </summary>
	public double VolumeDb { get; set; }
	public bool Muted { get; set; }

	/// <summary>Mic only. Empty assigns the service default, the default capture endpoint.</summary>
	public string? DeviceId { get; set; }

	public bool GameOnly { get; set; }

	/// <summary>The source this channel belongs to: a camera's own mic or a video's own track. Null on the standard channels.</summary>
	public string? SourceId { get; set; }

	/// <summary>
	/// What is done to the sound before it is mixed, each effect its own amount. Null only
	/// while the file is being normalized.
	/// </summary>
	public AudioEffects? Effects { get; set; }

	/// <summary>
	/// The gate level older files carried on a mic. Read into the mic's effects when a file
	/// has none yet, and never written back.
	/// </summary>
	[JsonPropertyName("gateDb")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public double? OldGateDb { get; set; }
}

/// <summary>
/// The whole project as the dialog edits it, and the shape of the scenes file.
/// </summary>
public sealed class StudioCollection
{
	public const int CurrentVersion = 1;

	/// <summary>The scene going out, or the first one when the id points at nothing.</summary>
	[JsonIgnore]
	public Scene? ProgramScene =>
		Scenes.FirstOrDefault(s => s.Id == ProgramSceneId) ?? Scenes.FirstOrDefault();

	/// <summary>
	/// Linear search by id; the first match wins if ids repeat.
	/// </summary>
	public StudioSource? Source(string id) => Sources.FirstOrDefault(s => s.Id == id);

	/// <summary>
	/// Rewritten on every save.
	/// </summary>
	public int Version { get; set; } = CurrentVersion;

	/// <summary>
	/// Everything the user added, whichever scenes use it.
	/// </summary>
	public List<StudioSource> Sources { get; set; } = new();

	/// <summary>
	/// The output picture.
	/// </summary>
	public StudioCanvas Canvas { get; set; } = new();

	public List<Scene> Scenes { get; set; } = new();

	/// <summary>The scene going out. Never points at a scene that is not there: Normalize checks.</summary>
	public string ProgramSceneId { get; set; } = "";

	/// <summary>
	/// How a cut between scenes is drawn.
	/// </summary>
	public StudioTransition Transition { get; set; } = new();

	public List<AudioChannel> Audio { get; set; } = new();

	/// <summary>
	/// The filter arrangements people saved, shared by every layer. A preset stores a layer's
	/// whole stack, so the same grade can be put on another layer.
	/// </summary>
	public List<FilterPreset> FilterPresets { get; set; } = new();
}

public static class StudioIds
{
	/// <summary>
	/// Only used to give new things a shape the format expects. Ten hex characters of a
	/// new GUID, which nobody will see clash.
	/// </summary>
	public static string New() => Guid.NewGuid().ToString("N")[..10];
}
