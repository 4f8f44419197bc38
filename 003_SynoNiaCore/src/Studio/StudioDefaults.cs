using System.Text.Json;
using System.Text.Json.Serialization;

namespace SynoNia.Core.Studio;

public static class StudioDefaults
{
	/// <summary>The colour every generated picture starts from: screen-dark.</summary>
	public const string Background = "#0B0F1A";

	/// <summary>
	/// A workable setup rather than an empty one: a game capture and two placeholder
	/// cards, each source in its own scene.
	/// </summary>
	public static StudioCollection Create(int width, int height, int fps)
	{
		// The canvas is set before the cards, whose sizes are derived from the same width and
		// height.
		var c = new StudioCollection { Canvas = { Width = width, Height = height, Fps = fps } };

		var game = Add(c, SourceKind.Game, "Game (auto)", new Dictionary<string, string>());
		var starting = Add(c, SourceKind.Text, "Starting soon", TextCard("Starting soon", width, height));
		var brbCard = Add(c, SourceKind.Text, "Be right back", TextCard("Be right back", width, height));

		c.Scenes.Add(FullScreen("Gameplay", game, width, height));
		c.Scenes.Add(FullScreen("Starting soon", starting, width, height));
		c.Scenes.Add(FullScreen("Be right back", brbCard, width, height));
		// The gameplay scene goes out first.
		c.ProgramSceneId = c.Scenes[0].Id;

		c.Audio.AddRange(DefaultAudio());
		return c;
	}

	/// <summary>
	/// The three channels every fresh setup starts with, effects already filled in.
	/// </summary>
	public static IEnumerable<AudioChannel> DefaultAudio() => new[]
	{
		new AudioChannel { Id = "gamepc", Kind = AudioKind.GamePc, Effects = AudioEffects.Default(AudioKind.GamePc) },
		new AudioChannel { Id = "mic",    Kind = AudioKind.Mic,    Effects = AudioEffects.Default(AudioKind.Mic) },
		new AudioChannel { Id = "talkie", Kind = AudioKind.Talkie, Muted = true, Effects = AudioEffects.Default(AudioKind.Talkie) },
	};

	/// <summary>
	/// The settings of a text card with a backing that fills the canvas.
	/// </summary>
	private static Dictionary<string, string> TextCard(string text, int width, int height) => new()
	{
		["text"] = text,
		["font"] = "Segoe UI Semibold",
		["size"] = (height / 12).ToString(System.Globalization.CultureInfo.InvariantCulture),
		["color"] = "#DCE3F2",
		["box"] = Background,
		["boxWidth"] = width.ToString(System.Globalization.CultureInfo.InvariantCulture),
		["boxHeight"] = height.ToString(System.Globalization.CultureInfo.InvariantCulture),
		["align"] = "center",
	};

	/// <summary>Put a new source in the collection.</summary>
	private static StudioSource Add(StudioCollection c, SourceKind kind, string name, Dictionary<string, string> settings)
	{
		var s = new StudioSource { Id = StudioIds.New(), Kind = kind, Name = name, Settings = settings };
		c.Sources.Add(s);
		return s;
	}

	private static Scene FullScreen(string name, StudioSource source, int width, int height) => new()
	{
		Id = StudioIds.New(),
		Name = name,
		Items = { new SceneItem { Id = StudioIds.New(), SourceId = source.Id, Width = width, Height = height } },
	};
}

/// <summary>
/// The scenes file as this dialog reads and writes it. Field names are camelCase, and
/// enums are written as their names so a hand edit never has to remember a number.
/// </summary>
public static class StudioJson
{
	public static readonly JsonSerializerOptions Options = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
	};

	public static string Serialize(StudioCollection c) => JsonSerializer.Serialize(c, Options);

	public static StudioCollection Deserialize(string json) =>
		Normalize(JsonSerializer.Deserialize<StudioCollection>(json, Options) ?? new StudioCollection());

	/// <summary>Put the collection into a shape the service will accept.</summary>
	public static StudioCollection Normalize(StudioCollection c)
	{
		// Example: 1921 × 1081 becomes 1920 × 1080; 100 wide is raised to 640. Rounding to even
		// only goes down, and the bounds are already even.
		var width = Even(Clamp(c.Canvas.Width, StudioLimits.MinWidth, StudioLimits.MaxWidth));
		var height = Even(Clamp(c.Canvas.Height, StudioLimits.MinHeight, StudioLimits.MaxHeight));
		// Any frame rate snaps to 30 or 60, with 45 and above taken as 60.
		var fps = c.Canvas.Fps >= 45 ? 60 : 30;

		// An empty file is replaced, not patched.
		if (c.Scenes.Count == 0 && c.Sources.Count == 0)
		{
			// The clamped canvas size is passed on, so a fresh setup still honours the file's
			// resolution.
			return StudioDefaults.Create(width, height, fps);
		}

		c.Canvas.Width = width;
		c.Canvas.Height = height;
		c.Canvas.Fps = fps;

		var ids = new HashSet<string>(c.Sources.Select(s => s.Id));
		foreach (var scene in c.Scenes)
		{
			// Layers whose source no longer exists are dropped before the folder tree is tidied.
			scene.Items.RemoveAll(i => !ids.Contains(i.SourceId));
			// A file written before folders existed has no Folders list at all, and must
			// read back as an empty one.
			scene.Folders ??= new();
			LayerTree.Tidy(scene);
		}

		// Also runs when there are no scenes, leaving the id empty.
		if (c.Scenes.All(s => s.Id != c.ProgramSceneId))
		{
			c.ProgramSceneId = c.Scenes.FirstOrDefault()?.Id ?? "";
		}

		// A project missing any of the default channels gets it back.
		foreach (var missing in StudioDefaults.DefaultAudio().Where(d => c.Audio.All(a => a.Kind != d.Kind || a.SourceId != null)))
		{
			c.Audio.Add(missing);
		}
		// A camera mic survives only while its source is still a webcam.
		c.Audio.RemoveAll(a => a.Kind == AudioKind.Mic && a.SourceId is string cam
			&& !c.Sources.Any(s => s.Id == cam && s.Kind == SourceKind.Webcam));

		foreach (var a in c.Audio)
		{
			a.VolumeDb = Math.Clamp(a.VolumeDb, -60, 12);
			// Before Effects.Normalized, which clamps whatever it is handed to the new range
			// and so would have flattened a real gate setting to nothing.
			if (a.Effects == null)
			{
				a.Effects = AudioEffects.Default(a.Kind);
				if (a.Kind == AudioKind.Mic && a.OldGateDb is double g)
				{
					a.Effects.GateDb = g;
				}
			}
			// Cleared on every channel so the old field is never written back.
			a.OldGateDb = null;
			a.Effects = a.Effects.Normalized(a.Kind);
		}

		// A per-source track for a source that is gone, or not a video, is dropped. A video
		// with no track gets one, because its balance is the only thing that says its sound exists.
		c.Audio.RemoveAll(a => a.Kind == AudioKind.Source
			&& !c.Sources.Any(s => s.Id == a.SourceId && s.Kind == SourceKind.Video));
		// ToList runs the query to the end before adding, since the query reads c.Audio while the
		// loop body adds to it.
		foreach (var v in c.Sources.Where(s => s.Kind == SourceKind.Video && c.Audio.All(a => a.SourceId != s.Id)).ToList())
		{
			c.Audio.Add(new AudioChannel
			{
				Id = VideoChannelId(v.Id),
				Kind = AudioKind.Source,
				SourceId = v.Id,
				Effects = AudioEffects.Off(),
			});
		}

		// Overlay is mixed only while there is a browser source to carry it.
		if (!c.Sources.Any(s => s.Kind == SourceKind.Browser))
		{
			c.Audio.RemoveAll(a => a.Kind == AudioKind.Overlay);
		}
		else if (c.Audio.All(a => a.Kind != AudioKind.Overlay))
		{
			c.Audio.Add(new AudioChannel { Id = "overlay", Kind = AudioKind.Overlay, Effects = AudioEffects.Off() });
		}

		foreach (var it in c.Scenes.SelectMany(s => s.Items))
		{
			if (it.Frame is LayerFrame frame)
			{
				frame.RadiusPct = Range(frame.RadiusPct, 0, 50, 12);
				frame.BorderPx = Range(frame.BorderPx, 0, 40, 0);
				frame.BorderColor = IsHex(frame.BorderColor) ? frame.BorderColor.ToUpperInvariant() : "#FFFFFF";
			}

			if (it.Key is ChromaKey key)
			{
				key.Color = IsHex(key.Color) ? key.Color.ToUpperInvariant() : "#00FF00";
				key.Similarity = Range(key.Similarity, 0.001, 1, 0.4);
				key.Smoothness = Range(key.Smoothness, 0.001, 1, 0.08);
				key.Spill = Range(key.Spill, 0.001, 1, 0.1);
			}

			// The old look is brought into the filter chain here, because this is the read
			// every load takes.
			FilterCatalog.TakeOldLook(it);
			it.Filters = FilterCatalog.Normalize(it.Filters);
		}

		// A saved preset is something the user kept, so one with no name is dropped rather
		// than invented a name for.
		c.FilterPresets ??= new();
		// Null entries from a hand-edited file are removed along with unnamed ones.
		c.FilterPresets.RemoveAll(p => p == null || string.IsNullOrWhiteSpace(p.Name));
		foreach (var p in c.FilterPresets)
		{
			p.Filters = FilterCatalog.Normalize(p.Filters);
		}

		// Transitions run from 0 to 5 seconds.
		c.Transition.Ms = Clamp(c.Transition.Ms, 0, 5000);
		c.Version = StudioCollection.CurrentVersion;
		return c;
	}

	/// <summary>
	/// The channel id a camera's own mic gets. Stable over the source id, which is what makes
	/// a webcam's balance survive switching its mic off and back on.
	/// </summary>
	public static string CameraMicId(string sourceId) => "cammic-" + sourceId;

	/// <summary>
	/// The channel id a video's own track gets, on the same recipe as the camera's: stable
	/// over the source id, so turning its sound back on keeps the balance it was last set to.
	/// </summary>
	public static string VideoChannelId(string sourceId) => "src-" + sourceId;

	private static int Clamp(int v, int lo, int hi) => Math.Min(hi, Math.Max(lo, v));

	private static double Range(double v, double lo, double hi, double fallback) =>
		double.IsNaN(v) ? fallback : Math.Clamp(v, lo, hi);

	/// <summary>
	/// Only "#RRGGBB" passes; the three-digit short form and alpha forms fall back to the default
	/// colour.
	/// </summary>
	private static bool IsHex(string? v) => v is { Length: 7 } && v[0] == '#' && v.Skip(1).All(Uri.IsHexDigit);

	/// <summary>
	/// Clears the lowest bit, so an odd value drops by one: 1081 becomes 1080.
	/// </summary>
	private static int Even(int v) => v & ~1;
}
