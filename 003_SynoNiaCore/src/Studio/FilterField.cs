/*
 * Immutable record describing one filter setting: its key, label, kind and default.
 */
namespace SynoNia.Core.Studio;
public sealed record FilterField(string Key, string Label, FieldKind Kind, string Default,
    IReadOnlyList<FilterChoice>? Choices = null, string FileTypes = "", string? When = null);
