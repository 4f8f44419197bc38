namespace SynoNia.ViewModels;

/// <summary>
/// One add-dialog option row.
/// </summary>
public sealed record AddChoice(string Key, string Label, string Icon, bool Ready);
