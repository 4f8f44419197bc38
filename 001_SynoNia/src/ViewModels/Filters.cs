using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SynoNia.Core.Studio;

namespace SynoNia.ViewModels {
  // One filter per row: its name, its On switch and, while expanded, its own
  // settings underneath.
  public partial class FilterRow : ObservableObject {
    public LayerFilter Model { get; }
    public FilterInfo Info { get; }
    public string Name => Info.Name;
    public string About => Info.About;

    [ObservableProperty] bool on;
    [ObservableProperty] bool expanded;
    readonly Action _changed;
    /// <summary>
    /// Stays true until the constructor's last line, so building the settings never reports a
    /// change.
    /// </summary>
    bool _filling = true;
    public ObservableCollection<FilterSetting> Settings { get; } = new();
    // The settings by kind, for the card to show each with its own control.
    public IEnumerable<FilterChoiceSetting> Choices => Settings.OfType<FilterChoiceSetting>();
    public IEnumerable<FilterColorSetting> Colors => Settings.OfType<FilterColorSetting>();
    public IEnumerable<FilterFileSetting> Files => Settings.OfType<FilterFileSetting>();
    public IEnumerable<FilterSliderSetting> Sliders => Settings.OfType<FilterSliderSetting>();
    [ObservableProperty] string note = "";

    public FilterRow(LayerFilter model, Action changed, bool expanded = false) {
      Model = model;
      _changed = changed;
      Info = FilterCatalog.Of(model.Kind);
      // Sets the field, not the property, so OnOnChanged does not run and Model.On is not written
      // back.
      on = model.On;
      this.expanded = expanded;
      foreach (FilterField f in Info.Fields) {
        Settings.Add(f.Kind == FieldKind.Color ? new FilterColorSetting(this, f)
                   : f.Kind == FieldKind.Choice ? new FilterChoiceSetting(this, f)
                   : new FilterFileSetting(this, f));
      }
      foreach (FilterSlider k in Info.Sliders) {
        Settings.Add(new FilterSliderSetting(this, k));
      }
      ShowSettings();
      Check();
      _filling = false;
    }

    [RelayCommand]
    void ToggleExpanded() => Expanded = !Expanded;

    partial void OnOnChanged(bool value) {
      Model.On = value;
      Changed();
    }

    // Filling the rows once does not count as getting changed.
    public void Changed() {
      if (!_filling) {
        _changed();
      }
    }

    // Hide a setting whose own field says it does not belong.
    public void ShowSettings() {
      foreach (FilterSetting s in Settings) {
        string? when = s.When;
        if (when != null) {
          string[] bit = when.Split('=');
          // When reads "key=value": "look=file" shows the setting only while the model's "look"
          // text is exactly "file".
          s.IsShown = Model.T(bit[0]) == bit[1];
        }
      }
      Check();
    }

    public void Check() {
      string file = Model.T("file");
      bool looks = Model.Kind == FilterKind.Lut && Model.T("look") == "file";
      // The order of the checks matters: no file, then a file that is gone, then a parse.
      Note = !looks ? "" : file.Length == 0 ? "Choose a file: until then this filter does nothing." : !File.Exists(file) ? "This file is not there any more: the filter is skipped." : LutProblem(file) ?? "";
    }

    // What is wrong with a LUT, for the row to say. A .cube is read as text,
    // anything else as an image.
    public static string? LutProblem(string file) {
      try {
        if (file.EndsWith(".cube", StringComparison.OrdinalIgnoreCase)) {
          LutData.ParseCube(File.ReadAllText(file));
        } else {
          // Converting to Bgra32 makes every pixel 4 bytes, so a 512×512 image needs 1,048,576
          // bytes with a stride of 2,048.
          var frame = new System.Windows.Media.Imaging.FormatConvertedBitmap(System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(file), System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad), System.Windows.Media.PixelFormats.Bgra32, null, 0);
          var x = frame.PixelWidth;
          var y = frame.PixelHeight;
          var pixels = new byte[x * y * 4];
          frame.CopyPixels(pixels, x * 4, 0);
          LutData.FromImage(x, y, pixels);
        }
        return null;
      } catch (FormatException oops) {
        return "Not a usable LUT: " + oops.Message + ".";
      } catch (Exception oops) {
        return "This file could not be read: " + oops.Message;
      }
    }
  }

  // A file for a filter, picked with the open-file dialog.
  public sealed partial class FilterFileSetting : FilterSetting {
    public string FileTypes { get; }

    public FilterFileSetting(FilterRow row, FilterField f) : base(row, f.Key, f.Label, f.When) {
      FileTypes = f.FileTypes;
      // Sets the field directly, so OnPathChanged does not write, check or report during
      // construction.
      path = row.Model.T(f.Key);
    }
    [ObservableProperty] string path;
    // The only way the file's name is shown is the path's own end.
    public string FileName => Path.Length != 0 ? System.IO.Path.GetFileName(Path) : "No file chosen";
    partial void OnPathChanged(string value) {
      OnPropertyChanged(nameof(FileName));
      Row.Model.Text[Key] = value ?? "";
      // Check runs before Changed, so the note is already current when the change is reported.
      Row.Check();
      Row.Changed();
    }

    [RelayCommand]
    void Browse() {
      OpenFileDialog dialog = new OpenFileDialog();
      dialog.Title = Label;
      dialog.Filter = FileTypes + "|All files|*.*";
      if (Path.Length > 0) {
        string? folder = System.IO.Path.GetDirectoryName(Path);
        if (folder != null && Directory.Exists(folder)) {
          dialog.InitialDirectory = folder;
        }
      }

      if (dialog.ShowDialog() == true) {
        Path = dialog.FileName;
      }
    }
  }

  // The filters taken with a copy; each paste hands out copies with new ids.
  public static class FilterClipboard {
    public static List<LayerFilter>? Filters { get; set; }
    public static bool HasFilters => Filters is { Count: > 0 };

    /// <summary>
    /// When nothing was copied, this gives an empty list. The stored filters are never handed out,
    /// so pasting twice gives distinct ids.
    /// </summary>
    public static List<LayerFilter> Paste() => (Filters ?? new List<LayerFilter>()).Select(f => {
      LayerFilter c = f.Copy();
      c.Id = LayerFilter.NewId();
      return c;
    }).ToList();
  }
}
