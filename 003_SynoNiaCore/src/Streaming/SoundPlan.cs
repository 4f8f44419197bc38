using System.Collections.Generic;

namespace SynoNia.Core.Streaming;

public sealed record SoundPart(SoundSource Source, int ProcessId = 0);

/// <summary>The voices a channel mixes, as WASAPI parts.</summary>
public static class SoundPlan
{
    /// <summary>Null on a Studio PC; otherwise the parts the chosen sound options call for.</summary>
    public static IReadOnlyList<SoundPart>? For(TalkieGoLive g, bool studio, int programProcessId, int appProcessId)
    {
        if (studio) return null;
        // PC sound is one capture: the whole PC when the app's voice is wanted, else everything
        // but the app.
        if (g.PcSound) return [new SoundPart(g.TalkieVoice ? SoundSource.WholePc : SoundSource.PcWithoutApp)];
        var parts = new List<SoundPart>();
        // The game process is used only when it is known and is not the app itself; otherwise the
        // PC minus the app stands in.
        if (g.GameSound) parts.Add(programProcessId is > 0 and var p && p != appProcessId
            ? new SoundPart(SoundSource.OnlyProcess, p) : new SoundPart(SoundSource.PcWithoutApp));
        if (g.TalkieVoice)
        {
            // When the only part is PC-without-app, adding the app's voice makes it the whole PC
            // instead of a second overlapping capture.
            if (parts is [{ Source: SoundSource.PcWithoutApp }]) parts[0] = new SoundPart(SoundSource.WholePc);
            else parts.Add(new SoundPart(SoundSource.OnlyProcess, appProcessId));
        }
        return parts;
    }
}

/// <summary>The sound parts for a plain choice, when no game or voice room is known.</summary>
public static class SoundParts
{
    /// <summary>
    /// The same parts <see cref="SoundPlan.For"/> gives: the PC's sound, with or without this
    /// app's own voice, or else the game's, which with no game known is the PC without the app.
    /// </summary>
    public static IReadOnlyList<SoundPart> ForIntent(bool pcSound, bool appVoice) =>
        SoundPlan.For(new TalkieGoLive { PcSound = pcSound, GameSound = !pcSound, TalkieVoice = appVoice },
            false, 0, Environment.ProcessId)!;
}
