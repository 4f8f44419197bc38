namespace SynoNia.Core.Studio;

/// <summary>
/// The kind of feed a scene source shows.
/// </summary>
public enum SourceKind
{
    Game,
    Display,
    Window,
    Image,
    Text,
    Webcam,
    Browser,
    Video,
    TestPattern,
}

/// <summary>
/// The outline a source is cut to.
/// </summary>
public enum FrameShape { Rect, Rounded, Circle }

/// <summary>
/// How a scene hands control to another — a cut or a fade.
/// </summary>
public enum TransitionKind { Cut, Fade }

/// <summary>What a video source does when it reaches its end.</summary>
public enum VideoEnd { Keep, Hide, Scene }

/// <summary>The stream events an alert can be shown for.</summary>
public enum AlertKind { Follow, Sub, Gift, Resub, Cheer, Raid }

/// <summary>
/// The kinds of filter that can be applied to a source.
/// </summary>
public enum FilterKind
{
    Color, Sharpen, ChromaKey, ColorKey, LumaKey, Lut,
    Image, Mask, Blur, Vignette, Zoom,
}

/// <summary>
/// The kinds of value a filter setting can take.
/// </summary>
public enum FieldKind { Color, File, Choice }

/// <summary>
/// Which audio an audio source carries.
/// </summary>
public enum AudioKind
{
    GamePc,
    Mic,
    Talkie,
    Source,
    Overlay,
    Discord,
}

/// <summary>The bounds of the Studio output resolution.</summary>
public static class StudioLimits
{
    /// <summary>
    /// Output width and height are kept within these bounds, from 640 x 360 up to 5120 x 2160.
    /// </summary>
    public const int MinWidth = 640;
    public const int MinHeight = 360;
    public const int MaxWidth = 5120;
    public const int MaxHeight = 2160;
}

/// <summary>
/// What the pointer grabbed on a selected source: the body to move it, or one of its resize
/// grips. <c>None</c> = the pointer hit nothing.
/// </summary>
public enum Handle { None, Move, TopLeft, TopRight, BottomLeft, BottomRight, Left, Right, Top, Bottom }
