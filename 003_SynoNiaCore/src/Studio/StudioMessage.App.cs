namespace SynoNia.Core.Studio;

/// <summary>Carries the process ids of the application and its companion processes.</summary>
public sealed record AppMessage(
    int ProcessId,
    int TalkiePid = 0,
    int DiscordPid = 0) : StudioMessage;
