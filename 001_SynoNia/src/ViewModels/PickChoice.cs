namespace SynoNia.ViewModels;

/// <summary>
/// One pick-dialog option; the dialog returns the selected key.
/// </summary>
public sealed record PickChoice(string Key, string Label);
