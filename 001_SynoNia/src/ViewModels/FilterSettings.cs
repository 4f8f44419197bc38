using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Studio;

namespace SynoNia.ViewModels {
  // One setting under a filter row: a colour, a choice, a file or a slider.
  public abstract partial class FilterSetting : ObservableObject {
    public FilterRow Row { get; }
    public string Key { get; }
    public string Label { get; }
    // "key=value": the setting shows only while the filter's text for key is value.
    public string? When { get; }
    [ObservableProperty] bool isShown = true;

    protected FilterSetting(FilterRow row, string key, string label, string? when) {
      Row = row;
      Key = key;
      Label = label;
      When = when;
    }
  }

  // A colour, typed as #RRGGBB.
  public sealed partial class FilterColorSetting : FilterSetting {
    public FilterColorSetting(FilterRow row, FilterField f) : base(row, f.Key, f.Label, f.When) {
      // The field, so building the row writes nothing back.
      color = row.Model.T(f.Key);
    }
    [ObservableProperty] string color;
    partial void OnColorChanged(string value) {
      Row.Model.Text[Key] = value ?? "";
      Row.Changed();
    }
  }

  // One of a fixed list; a pick may show or hide the settings that depend on it.
  public sealed partial class FilterChoiceSetting : FilterSetting {
    public IReadOnlyList<FilterChoice> Choices { get; }

    public FilterChoiceSetting(FilterRow row, FilterField f) : base(row, f.Key, f.Label, f.When) {
      Choices = f.Choices ?? [];
      string saved = row.Model.T(f.Key);
      selected = Choices.FirstOrDefault(c => c.Key == saved) ?? Choices.FirstOrDefault();
    }
    [ObservableProperty] FilterChoice? selected;
    partial void OnSelectedChanged(FilterChoice? value) {
      if (value == null) {
        return;
      }
      Row.Model.Text[Key] = value.Key;
      // Another setting's When may name this key ("look=file").
      Row.ShowSettings();
      Row.Changed();
    }
  }

  // A number on a sliding bar, between the catalog's ends.
  public sealed partial class FilterSliderSetting : FilterSetting {
    public double Min { get; }
    public double Max { get; }
    public string Format { get; }

    public FilterSliderSetting(FilterRow row, FilterSlider s) : base(row, s.Key, s.Label, null) {
      Min = s.Min;
      Max = s.Max;
      Format = s.Format;
      value = row.Model.V(s.Key);
    }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValueText))] double value;
    // The catalog's format, e.g. "+0;-0;0" shows 12 as "+12".
    public string ValueText => Value.ToString(Format, CultureInfo.InvariantCulture);
    partial void OnValueChanged(double value) {
      Row.Model.Values[Key] = value;
      Row.Changed();
    }
  }
}
