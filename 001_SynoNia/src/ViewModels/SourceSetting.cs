using CommunityToolkit.Mvvm.ComponentModel;

namespace SynoNia.ViewModels;

/// <summary>
/// One setting the engine's source reads (a Text layer's text, a Web page's address), as the layer
/// card edits it. Every change is saved.
/// </summary>
public partial class SourceSetting : ObservableObject
{
    private readonly Action<string, string> _set;

    public string Key { get; }
    public string Label { get; }

    [ObservableProperty] private string value;

    public SourceSetting(string key, string label, string value, Action<string, string> set)
    {
        Key = key;
        Label = label;
        _set = set;
        // The field, so filling the card writes nothing back.
        this.value = value;
    }

    partial void OnValueChanged(string value) => _set(Key, value);
}
