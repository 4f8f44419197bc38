using System.Collections.Generic;
using System.Globalization;

namespace SynoNia.Core.Studio;

/// <summary>One of the animated background scenes that ship with the app.</summary>
public sealed record BackgroundTheme(string Key, string Title, string Blurb);

/// <summary>
/// Makes the animated backgrounds one click instead of a manual job.
///
/// They are plain <see cref="SourceKind.Browser"/> sources pointed at the HTML that
/// already ships, with a handful of well-known settings. The layer goes to the bottom of
/// every scene that has a game or a full-canvas text card, carries the user's name, is
/// sized to the canvas and is locked.
///
/// A text card the theme replaces is hidden rather than removed, and comes back when the
/// theme is turned off.
/// </summary>
public static class StudioBackgrounds
{
	public const string BuiltIn = "background";
	public const string LayerName = "Background";
	public const string DefaultName = "Sp3akR";

	public static readonly IReadOnlyList<BackgroundTheme> Themes = new[]
	{
		new BackgroundTheme("neon-skyline",  "Neon skyline",        "Night towers, a hazy moon, a flickering neon sign"),
		new BackgroundTheme("neon-alley",    "Neon alley in the rain", "Rain, a wet street, buzzing pink and cyan signs"),
		new BackgroundTheme("golden-ops",    "Golden-hour ops",     "Warm haze, a helicopter, your name in stencil on a shield"),
		new BackgroundTheme("signature",     "MELVITRA signature",      "Violet and cyan, the MELVITRA sound wave beating"),
	};

	/// <summary>
	/// A background is recognised by its builtIn marker alone, not by its name or theme, so a
	/// renamed layer still counts and a user's own browser source never does.
	/// </summary>
	public static bool IsBackground(StudioSource? s) =>
		s != null && s.Kind == SourceKind.Browser && s.Get("builtIn", "") == BuiltIn;

	/// <summary>The chosen theme, or "" for none.</summary>
	public static string CurrentTheme(StudioCollection c) =>
		c.Sources.FirstOrDefault(IsBackground)?.Get("theme") ?? "";

	/// <summary>
	/// Reads the first background source only; Apply writes the same name into every one, so any of
	/// them would do.
	/// </summary>
	public static string CurrentName(StudioCollection c)
	{
		var name = c.Sources.FirstOrDefault(IsBackground)?.Get("name");
		return string.IsNullOrEmpty(name) ? DefaultName : name!;
	}

	/// <summary>
	/// Put a theme in every scene, or change which one is there. theme "" removes it.
	/// </summary>
	public static void Apply(StudioCollection c, string theme, string name)
	{
		// An empty theme is the remove request, so only a non-empty key has to match a shipped
		// theme.
		if (theme.Length > 0 && Themes.All(t => t.Key != theme))
		{
			throw new ArgumentException("unknown background: " + theme, nameof(theme));
		}
		// Blank or whitespace falls back to the default name, so the page never gets an empty name
		// in its query.
		name = string.IsNullOrWhiteSpace(name) ? DefaultName : name.Trim();

		foreach (var scene in c.Scenes)
		{
			// At most one background per scene is expected; only the first is updated or removed.
			var current = scene.Items.FirstOrDefault(i => IsBackground(c.Source(i.SourceId)));

			if (theme.Length == 0)
			{
				if (current != null)
				{
					// "hides" is absent on a background that replaced no card, so Get returns ""
					// and no item id matches.
					var hides = c.Source(current.SourceId)!.Get("hides");
					var hidden = scene.Items.FirstOrDefault(i => i.Id == hides);
					if (hidden != null)
					{
						hidden.Visible = true;
					}
					// Only the layer leaves the scene here; the source itself goes once every
					// scene is done, after the loop.
					scene.Items.Remove(current);
				}
				continue;
			}

			if (current != null)
			{
				// A layer whose source is gone falls through and gets a fresh background added
				// beside it.
				var source = c.Source(current.SourceId);
				if (source != null)
				{
					source.Settings["theme"] = theme;
					source.Settings["name"] = name;
					Size(source, c.Canvas);
					continue;
				}
			}

			// A scene with a game gets the background behind it.
			var backdrop = scene.Items.Any(i => c.Source(i.SourceId)?.Kind == SourceKind.Game);
			// A text card already covering the canvas is the same kind of backdrop: the game
			// draws over it, but nothing below it does.
			var card = TextCard(c, scene);
			// Scenes with neither a game nor a full-canvas card, such as plain overlays, are left
			// without a background.
			if (!backdrop && card == null)
			{
				continue;
			}
			var source2 = new StudioSource
			{
				Id = StudioIds.New(),
				Kind = SourceKind.Browser,
				Name = LayerName,
				Settings =
				{
					["builtIn"] = BuiltIn,
					["theme"] = theme,
					["name"] = name,
					// The card's words, so the theme can show them in its place.
					["caption"] = card == null ? "" : c.Source(card.SourceId)!.Get("text"),
				},
			};
			// The page size follows the canvas at the moment of applying, so a later canvas change
			// needs another Apply.
			Size(source2, c.Canvas);
			if (card != null)
			{
				// Still in the scene and still checkable from the layer list, but not drawn:
				// the theme is the backdrop now. Turning the theme off brings it back.
				card.Visible = false;
				// The card's id is kept on the source so turning the theme off can make exactly
				// that item visible again.
				source2.Settings["hides"] = card.Id;
			}
			c.Sources.Add(source2);
			// Index 0 is the bottom of the stack, since Items run bottom first.
			scene.Items.Insert(0, new SceneItem
			{
				Id = StudioIds.New(),
				SourceId = source2.Id,
				Width = c.Canvas.Width,
				Height = c.Canvas.Height,
				Locked = true,
			});
		}

		if (theme.Length == 0)
		{
			// Sources live outside the scenes, so removing them here never strands a layer.
			c.Sources.RemoveAll(IsBackground);
		}
	}

	/// <summary>
	/// The page a background shows, with the user's name and the caption in the query.
	/// An unknown theme falls back to the signature one.
	/// </summary>
	public static string Address(StudioSource s)
	{
		// A missing or unknown theme key falls back to "signature" instead of building a path to a
		// page that does not ship.
		var theme = Themes.Any(t => t.Key == s.Get("theme")) ? s.Get("theme") : "signature";
		var name = s.Get("name");
		name = name.Length == 0 ? DefaultName : name;
		return $"backgrounds/{theme}.html?name={Uri.EscapeDataString(name)}"
		     + $"&caption={Uri.EscapeDataString(s.Get("caption"))}";
	}

	/// <summary>
	/// True when a visible game layer that has a picture and fills the whole canvas sits
	/// above the background, so none of the background shows.
	/// </summary>
	public static bool CoveredByGame(
		Scene scene,
		SceneItem background,
		StudioCanvas canvas,
		Func<string, StudioSource?> source,
		Func<string, bool> hasPicture)
	{
		// A background not in this scene's items cannot be covered, so the check answers false.
		var at = scene.Items.IndexOf(background);
		if (at < 0)
		{
			return false;
		}
		// Above, not below: only a layer drawn over the background can hide it.
		for (var i = at + 1; i < scene.Items.Count; i++)
		{
			var it = scene.Items[i];
			if (!it.Visible)
			{
				continue;
			}
			var src = source(it.SourceId);
			// hasPicture is asked only for game layers, and a game with no frame yet does not hide
			// the background.
			if (src != null && src.Kind == SourceKind.Game && hasPicture(it.SourceId) && Covers(it, canvas))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The bottom visible layer, when it is a Text card with a backing colour that covers
	/// the whole canvas. Only that can yield to the theme. Any other caption is the user's,
	/// and apply leaves it alone.
	/// </summary>
	private static SceneItem? TextCard(StudioCollection c, Scene scene)
	{
		// Only the bottom visible layer is looked at, so a card stacked above any other visible
		// layer is never taken over.
		var it = scene.Items.FirstOrDefault(i => i.Visible);
		if (it == null)
		{
			return null;
		}
		var s = c.Source(it.SourceId);
		// "box" is the backing colour; a text with no backing leaves the canvas showing through
		// and is not a backdrop.
		var claim = s != null && s.Kind == SourceKind.Text
			&& s.Get("box").Length > 0
			// Only a backing that reaches every edge counts.
			&& Covers(it, c.Canvas);
		return claim ? it : null;
	}

	/// <summary>
	/// One pixel of slack on each edge, so a layer at X = 1 spanning 1918 of 1920 still counts as
	/// covering.
	/// </summary>
	private static bool Covers(SceneItem it, StudioCanvas canvas) =>
		it.X <= 1 && it.Y <= 1 && it.X + it.Width >= canvas.Width - 1
		&& it.Y + it.Height >= canvas.Height - 1;

	private static void Size(StudioSource s, StudioCanvas canvas)
	{
		s.Settings["width"] = canvas.Width.ToString(CultureInfo.InvariantCulture);
		s.Settings["height"] = canvas.Height.ToString(CultureInfo.InvariantCulture);
	}
}
