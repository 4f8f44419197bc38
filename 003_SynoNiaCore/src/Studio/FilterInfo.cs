/*
 * Describes a filter and looks up its sliders and fields by key.
 */
namespace SynoNia.Core.Studio;
public sealed record FilterInfo(FilterKind Kind, string Name, string Group, string About,
    IReadOnlyList<FilterField> Fields, IReadOnlyList<FilterSlider> Sliders)
{
    /// <summary>
    /// First match by key; an unknown key yields null despite the non-nullable return type.
    /// </summary>
    public FilterSlider Slider(string key) => Sliders.FirstOrDefault(s => s.Key == key)!;
    /// <summary>
    /// Same lookup for fields.
    /// </summary>
    public FilterField Field(string key) => Fields.FirstOrDefault(f => f.Key == key)!;
}
