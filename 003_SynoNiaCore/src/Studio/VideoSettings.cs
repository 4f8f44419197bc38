using System.Linq;

namespace SynoNia.Core.Studio;

/// <summary>
/// One video source's settings, typed. They are kept as plain strings in the
/// source's settings so that they round trip a save. <see cref="EndSceneId"/>
/// is what <see cref="End"/> names when it names a scene.
/// </summary>
public sealed record VideoSettings(
    string Path, bool Loop, bool Restart, VideoEnd End, string EndSceneId)
{
    /// <summary>
    /// A missing or unknown end falls back to the enum's default; loop and restart are on unless
    /// stored as something other than "1".
    /// </summary>
    public static VideoSettings From(StudioSource s) => new(
        s.Get("path", ""),
        s.Get("loop", "1") == "1",
        s.Get("restart", "1") == "1",
        System.Enum.TryParse(s.Get("end", ""), true, out VideoEnd end) ? end : default,
        s.Get("endScene", ""));

    public void WriteTo(StudioSource s)
    {
        s.Settings["path"] = Path;
        s.Settings["loop"] = Loop ? "1" : "0";
        s.Settings["restart"] = Restart ? "1" : "0";
        // Written in lower case; reading ignores case, so the value still round trips.
        s.Settings["end"] = End.ToString().ToLowerInvariant();
        // The end scene is kept only while the end names a scene, so a stale id never lingers
        // after the end changes.
        if (End == VideoEnd.Scene && EndSceneId.Length > 0)
            s.Settings["endScene"] = EndSceneId;
        else
            s.Settings.Remove("endScene");
    }

    /// <summary>
    /// The scene the collection should move to when a video ends, or null.
    /// Only a video currently visible on the program scene moves anything:
    /// the end of something that is not being shown moves nothing.
    /// </summary>
    public static string? SceneAfterEnd(StudioCollection c, string sourceId)
    {
        var s = c.Source(sourceId);
        if (s == null || s.Kind != SourceKind.Video) return null;
        var v = From(s);
        // A looping video never ends, and moving to the scene already on program would change
        // nothing.
        if (v.Loop || v.End != VideoEnd.Scene || v.EndSceneId == c.ProgramSceneId) return null;
        // A scene id that no longer exists in the collection moves nothing.
        if (c.Scenes.All(x => x.Id != v.EndSceneId)) return null;
        // With no program scene, or the source there but hidden, the end is not being shown.
        if (!(c.ProgramScene?.Items.Any(i => i.SourceId == sourceId && i.Visible) ?? false))
            return null;
        return v.EndSceneId;
    }
}
