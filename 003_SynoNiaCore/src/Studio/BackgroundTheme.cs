namespace SynoNia.Core.Studio;

/// <summary>A background theme: its key, the name it is listed under, and a description of it.</summary>
public sealed record BackgroundTheme(string Key, string Name, string Description);
