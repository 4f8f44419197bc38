using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SynoNia.Core.Studio;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// The Stream tab with the studio: scenes, the layers of the scene going out, the sound, adding
/// sources and backgrounds, and the go live controls of <see cref="Live"/>.
/// </summary>
public partial class StudioViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;
    private StudioHost Studio => _s.Studio;

    public StudioViewModel(AppServices s)
    {
        _s = s;
        Live = new StreamViewModel(s);
        Live.RefreshTalkieTarget();
        foreach (var t in StudioBackgrounds.Themes) BackgroundChoices.Add(new BackgroundChoice(t.Key, t.Title, t.Blurb));
        Refresh();
        Studio.PreviewReady += OnPreviewReady;
        Studio.Meters += OnMeters;
        Studio.SourceState += OnSourceState;
        Studio.Error += OnStudioError;
        Studio.RunningChanged += OnRunningChanged;
        _previewTimer.Tick += (_, _) => _preview?.Next();
        StudioStatus = Studio.Stopped ?? "";
        if (Studio.Preview is { } ready) OpenPreview(ready);
        Studio.CameraControlsChanged += OnCameraReport;
        Studio.CameraFormatLearned += OnCameraReport;
        Studio.Changed += OnStudioChanged;
        Studio.SceneSwitched += OnStudioChanged;
        Studio.Stats += OnStats;
    }

    /// <summary>Go live, the destination and the stream's health, as on the Stream page.</summary>
    public StreamViewModel Live { get; }

    public ObservableCollection<SceneRow> Scenes { get; } = [];
    /// <summary>The scene going out, as the layer list shows it: folders and their layers, newest on top.</summary>
    public ObservableCollection<LayerRow> Layers { get; } = [];
    public ObservableCollection<AudioRow> Audio { get; } = [];

    /// <summary>What the add menu offers.</summary>
    public IReadOnlyList<AddChoice> AddChoices { get; } =
    [
        new("game", "Game", "🎮", true), new("screen", "Screen", "🖥", true), new("webcam", "Webcam", "📷", true),
        new("image", "Picture", "🖼", true), new("video", "Video", "🎞", true), new("text", "Text", "T", true),
        new("web", "Web page", "🌐", true), new("chat", "Twitch chat", "💬", true), new("alerts", "Alerts", "🔔", true),
        new("background", "Animated background", "✨", true),
    ];

    public ObservableCollection<BackgroundChoice> BackgroundChoices { get; } = [];
    /// <summary>The background picker is open.</summary>
    [ObservableProperty] private bool _isPickingBackground;

    /// <summary>The card of the layer being edited, with its filters; null while none is open.</summary>
    [ObservableProperty] private LayerEditor? _layerEditor;
    /// <summary>The sound whose effects card is open.</summary>
    [ObservableProperty] private AudioRow? _effectsFor;
    /// <summary>The camera whose card is open, with the modes it can run at.</summary>
    [ObservableProperty] private CameraInfo? _webcamCard;
    /// <summary>The studio's own figures, once a second.</summary>
    [ObservableProperty] private string _statsText = "";
    /// <summary>The Twitch player and the studio preview trade places, or the player is hidden.</summary>
    [ObservableProperty] private bool _pipSwapped;
    [ObservableProperty] private bool _pipHidden;

    private Scene? Program(StudioCollection c) => c.ProgramScene;

    private void OnStudioChanged() { if (!_editing) Application.Current?.Dispatcher.BeginInvoke(Refresh); }

    private void OnStats(StatsMessage st) => Application.Current?.Dispatcher.BeginInvoke(() =>
        StatsText = $"Studio {st.Fps:F0} fps · draw {st.RenderMs:F1} ms · {st.Repeated} repeated");

    /// <summary>Reads scenes, layers and sound again from the studio's collection.</summary>
    private void Refresh()
    {
        var c = Studio.Collection;
        var scene = Program(c);
        Scenes.Clear();
        foreach (var sc in c.Scenes) Scenes.Add(new SceneRow(sc.Id, sc.Name) { IsLive = sc.Id == scene?.Id });
        Layers.Clear();
        if (scene is not null)
        {
            var states = Studio.States;
            foreach (var r in LayerTree.Rows(scene))
            {
                if (r.IsFolder)
                {
                    var f = scene.Folders.First(x => x.Id == r.Id);
                    Layers.Add(new LayerRow(f.Id, "") { Name = f.Name, Icon = "📁", IsFolder = true, Collapsed = f.Collapsed });
                    continue;
                }
                var item = scene.Items.First(x => x.Id == r.Id);
                var src = c.Source(item.SourceId);
                var state = states.GetValueOrDefault(item.SourceId);
                Layers.Add(new LayerRow(item.Id, item.SourceId)
                {
                    Name = src?.Name ?? "", Icon = src is null ? "" : AddChoices.FirstOrDefault(a => a.Key == KeyOf(src))?.Icon ?? "",
                    Visible = item.Visible, Locked = item.Locked, Depth = r.Depth,
                    State = state?.Reason ?? "", HasProblem = state?.State == "failed",
                });
            }
        }
        Audio.Clear();
        foreach (var a in c.Audio)
            Audio.Add(new AudioRow(a.Id, a.Kind)
            {
                SourceName = a.SourceId is { } id ? c.Source(id)?.Name ?? "" : "",
                VolumeDb = a.VolumeDb, Muted = a.Muted, GameOnly = a.GameOnly, HasEffects = a.Effects is not null,
                State = Studio.States.GetValueOrDefault(a.Id)?.Reason ?? "",
            });
        foreach (var l in Layers) l.PropertyChanged += OnLayerEdited;
        foreach (var a in Audio) a.PropertyChanged += OnAudioEdited;
    }

    /// <summary>The add menu's key for a source.</summary>
    private static string KeyOf(StudioSource s) => s.Kind switch
    {
        SourceKind.Game => "game", SourceKind.Display => "screen", SourceKind.Webcam => "webcam", SourceKind.Image => "image",
        SourceKind.Video => "video", SourceKind.Text => "text",
        SourceKind.Browser => s.Get("builtIn", "") is { Length: > 0 } b ? b : "web",
        _ => "",
    };

    /// <summary>Puts a new source on top of the scene going out, the size of the canvas.</summary>
    private void AddSource(SourceKind kind, string name, Dictionary<string, string> settings)
    {
        var source = new StudioSource { Id = StudioIds.New(), Kind = kind, Name = name, Settings = settings };
        Edit(c =>
        {
            if (Program(c) is not { } scene) return;
            c.Sources.Add(source);
            scene.Items.Add(new SceneItem { Id = StudioIds.New(), SourceId = source.Id, Width = c.Canvas.Width, Height = c.Canvas.Height });
        });
        Refresh();
    }

    [RelayCommand]
    private async Task Add(AddChoice? choice)
    {
        switch (choice?.Key)
        {
            case "game": AddSource(SourceKind.Game, "Game", []); break;
            case "screen": AddSource(SourceKind.Display, "Screen", []); break;
            case "text": AddSource(SourceKind.Text, "Text", new() { ["text"] = "Text" }); break;
            case "web": AddSource(SourceKind.Browser, "Web page", new() { ["url"] = "" }); break;
            case "chat" or "alerts": AddSource(SourceKind.Browser, choice.Label, new() { ["builtIn"] = choice.Key }); break;
            case "background": IsPickingBackground = true; break;
            case "image":
                if (PickFile("Pictures|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif") is { } picture)
                    AddSource(SourceKind.Image, System.IO.Path.GetFileNameWithoutExtension(picture), new() { ["path"] = picture });
                break;
            case "video":
                if (PickFile("Videos|*.mp4;*.mkv;*.mov;*.webm|All files|*.*") is { } video) AddVideo(video);
                break;
            case "webcam":
                var cameras = await Studio.ListCamerasAsync(TimeSpan.FromSeconds(5));
                if (cameras.FirstOrDefault() is not { } cam)
                {
                    await AppDialog.TellAsync("No camera", "The studio sees no camera on this PC.", "OK");
                    break;
                }
                AddSource(SourceKind.Webcam, cam.Name, new() { ["camera"] = cam.Id, ["name"] = cam.Name });
                WebcamCard = cam;
                break;
        }
    }

    private static string? PickFile(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>Adds a video file as a layer of its own.</summary>
    public void AddVideo(string path) =>
        AddSource(SourceKind.Video, System.IO.Path.GetFileNameWithoutExtension(path), new() { ["path"] = path });

    /// <summary>Opens the card of a camera, for a snapshot without one plugged in.</summary>
    public void PretendWebcamCard(CameraInfo camera) => WebcamCard = camera;

    [RelayCommand]
    private void PickBackground(BackgroundChoice? choice)
    {
        foreach (var b in BackgroundChoices) b.IsSelected = b == choice;
    }

    [RelayCommand]
    private void ApplyBackground()
    {
        var key = BackgroundChoices.FirstOrDefault(b => b.IsSelected)?.Key ?? "";
        Edit(c => StudioBackgrounds.Apply(c, key, StudioBackgrounds.CurrentName(c)));
        IsPickingBackground = false;
        Refresh();
    }

    [RelayCommand]
    private void GoLiveScene(SceneRow? row)
    {
        if (row is null) return;
        Studio.SwitchScene(row.Id);
        Refresh();
    }

    [RelayCommand]
    private void NewFolder()
    {
        string id = "";
        Edit(c => { if (Program(c) is { } scene) id = LayerTree.AddFolder(scene, "Folder").Id; });
        Refresh();
        if (Layers.FirstOrDefault(r => r.ItemId == id) is { } row) row.IsRenaming = true;
    }

    /// <summary>Moves a layer or a folder onto another row: "into" a folder, or "above"/"below" a row.</summary>
    public void DropLayer(string id, string targetId, string where)
    {
        Edit(c =>
        {
            if (Program(c) is not { } scene) return;
            if (scene.Folders.Any(f => f.Id == id)) LayerTree.MoveFolder(scene, id, targetId, where == "below");
            else LayerTree.MoveItem(scene, id, targetId, where == "below");
        });
        Refresh();
    }

    /// <summary>Dissolves a folder: its layers stay where they are.</summary>
    [RelayCommand]
    private void RemoveFolder(LayerRow? row)
    {
        if (row is not { IsFolder: true }) return;
        Edit(c => { if (Program(c) is { } scene) LayerTree.RemoveFolder(scene, row.ItemId); });
        Refresh();
    }

    /// <summary>Opens a layer's card; a webcam layer's camera card opens with it.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task OpenLayerCard(LayerRow? row)
    {
        LayerEditor = row is null || row.IsFolder ? null : new LayerEditor(Studio.Collection, row, Edit);
        if (row is null || Studio.Collection.Source(row.SourceId) is not { Kind: SourceKind.Webcam } src) return;
        var cameras = await Studio.ListCamerasAsync(TimeSpan.FromSeconds(5));
        if (cameras.FirstOrDefault(cam => cam.Id == src.Get("camera")) is { } camera) WebcamCard = camera;
    }

    [RelayCommand]
    private void OpenEffects(AudioRow? row) => EffectsFor = row;

    // ---- Edits on the page reaching the studio: rows, effects, filters, a layer's settings, the camera card ----

    /// <summary>Set while this page hands one of its own edits to the studio: the rows already show it, or the page
    /// reads them again itself, so they are not rebuilt under the slider being dragged or the name being typed.</summary>
    private bool _editing;

    private void Edit(Action<StudioCollection> change)
    {
        _editing = true;
        try { Studio.Update(change); }
        finally { _editing = false; }
    }

    private static SceneItem? ItemOf(StudioCollection c, string itemId) =>
        c.ProgramScene?.Items.FirstOrDefault(i => i.Id == itemId);

    private static LayerFolder? FolderOf(StudioCollection c, string folderId) =>
        c.ProgramScene?.Folders.FirstOrDefault(f => f.Id == folderId);

    /// <summary>Visible, Locked, a new name or a folder folded: into the scene going out.</summary>
    private void OnLayerEdited(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not LayerRow row) return;
        switch (e.PropertyName)
        {
            case nameof(LayerRow.Visible) or nameof(LayerRow.Locked):
                Edit(c => { if (ItemOf(c, row.ItemId) is { } item) { item.Visible = row.Visible; item.Locked = row.Locked; } });
                break;
            case nameof(LayerRow.Name):
                Edit(c =>
                {
                    if (FolderOf(c, row.ItemId) is { } folder) folder.Name = row.Name;
                    else if (c.Source(row.SourceId) is { } src) { src.Name = row.Name; src.NamedByUser = true; }
                });
                break;
            case nameof(LayerRow.Collapsed):
                // Studio.Update, not Edit: the list is read again, with the folder's layers hidden or shown.
                Studio.Update(c => { if (FolderOf(c, row.ItemId) is { } folder) folder.Collapsed = row.Collapsed; });
                break;
        }
    }

    /// <summary>Mute, volume and game only: into the channel.</summary>
    private void OnAudioEdited(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not AudioRow row || e.PropertyName is not (nameof(AudioRow.Muted) or nameof(AudioRow.VolumeDb) or nameof(AudioRow.GameOnly))) return;
        Edit(c =>
        {
            if (c.Audio.FirstOrDefault(a => a.Id == row.Id) is not { } a) return;
            a.Muted = row.Muted; a.VolumeDb = row.VolumeDb; a.GameOnly = row.GameOnly;
        });
    }

    /// <summary>The effects card: the channel's effects, as edited until Save.</summary>
    [ObservableProperty] private AudioEffects? _effects;

    partial void OnEffectsForChanged(AudioRow? value) => Effects = value is null ? null
        : Studio.Collection.Audio.FirstOrDefault(a => a.Id == value.Id)?.Effects?.Normalized(value.Kind) ?? AudioEffects.Default(value.Kind);

    [RelayCommand]
    private void SaveEffects()
    {
        if (EffectsFor is not { } row || Effects is not { } fx) return;
        Edit(c => { if (c.Audio.FirstOrDefault(a => a.Id == row.Id) is { } a) a.Effects = fx.Normalized(row.Kind); });
    }

    /// <summary>The filter kinds the layer card offers: the catalogue's.</summary>
    public IReadOnlyList<FilterInfo> FilterKinds => FilterCatalog.All;

    /// <summary>The kind the layer card's Add filter puts on.</summary>
    [ObservableProperty] private FilterInfo? _filterToAdd = FilterCatalog.All[0];

    [RelayCommand]
    private void AddFilter()
    {
        if (FilterToAdd is { } info) LayerEditor?.AddFilter(info.Kind);
    }

    [RelayCommand]
    private void CopyFilters() => LayerEditor?.Copy();

    [RelayCommand]
    private void PasteFilters() => LayerEditor?.Paste();

    /// <summary>What the engine's Text and Web page sources read, with the engine's own defaults.</summary>
    private static readonly Dictionary<SourceKind, (string Key, string Label, string Default)[]> SourceFields = new()
    {
        [SourceKind.Text] =
        [
            ("text", "Text", "Text"), ("font", "Font", "Segoe UI Semibold"), ("size", "Size (px)", "64"), ("color", "Colour", "#FFFFFF"),
            ("box", "Box colour", ""), ("align", "Align (left, center, right)", "center"),
            ("boxWidth", "Box width (0 fits the text)", "0"), ("boxHeight", "Box height (0 fits the text)", "0"),
        ],
        [SourceKind.Browser] =
        [
            ("url", "Address", ""), ("file", "Or a file", ""), ("width", "Width", "1920"), ("height", "Height", "1080"), ("css", "Own CSS", ""),
        ],
    };

    /// <summary>The settings of the opened layer's source, for a Text or Web page layer.</summary>
    public ObservableCollection<SourceSetting> LayerSettings { get; } = [];

    partial void OnLayerEditorChanged(LayerEditor? value)
    {
        LayerSettings.Clear();
        if (value is null || Studio.Collection.Source(value.Row.SourceId) is not { } src || src.Get("builtIn").Length > 0
            || !SourceFields.TryGetValue(src.Kind, out var fields)) return;
        foreach (var (key, label, fallback) in fields)
            LayerSettings.Add(new SourceSetting(key, label, src.Get(key, fallback),
                (k, v) => Edit(c => { if (c.Source(src.Id) is { } s) s.Settings[k] = v; })));
    }

    /// <summary>The camera card's modes: the camera's, less the formats it was found to refuse.</summary>
    public ObservableCollection<CameraMode> WebcamModes { get; } = [];
    /// <summary>One row per control the engine reports for the card's camera.</summary>
    public ObservableCollection<CameraControlRow> CameraControls { get; } = [];
    /// <summary>The mode the card's camera runs at; a pick is saved on its source.</summary>
    [ObservableProperty] private CameraMode? _webcamMode;

    private StudioSource? WebcamSource(StudioCollection c) => WebcamCard is { } cam
        ? c.Sources.LastOrDefault(s => s.Kind == SourceKind.Webcam && s.Get("camera") == cam.Id) : null;

    private static bool RunsAt(StudioSource s, CameraMode m) =>
        s.GetInt("width", 0) == m.Width && s.GetInt("height", 0) == m.Height && s.GetInt("fps", 0) == m.Fps && s.Get("format") == m.Format;

    partial void OnWebcamCardChanged(CameraInfo? value) => FillWebcamCard();

    private void FillWebcamCard()
    {
        WebcamModes.Clear();
        CameraControls.Clear();
        if (WebcamCard is not { } cam) return;
        var src = WebcamSource(Studio.Collection);
        var bad = CameraModes.ParseFormats(src?.Get("badFormats") ?? "");
        foreach (var m in cam.Modes.Where(m => !bad.Contains(m.Format.ToUpperInvariant()))) WebcamModes.Add(m);
        if (src is null) return;
        WebcamMode = WebcamModes.FirstOrDefault(m => RunsAt(src, m));
        var id = src.Id;
        foreach (var info in Studio.CameraControlsOf(id) ?? [])
            CameraControls.Add(new CameraControlRow(info, src.Settings.GetValueOrDefault("ctl." + info.Id), (control, v) => Edit(c =>
            {
                // "default" leaves the saved value out, which the engine takes as the control's default.
                if (c.Source(id) is not { } s) return;
                if (v == "default") s.Settings.Remove("ctl." + control);
                else s.Settings["ctl." + control] = v;
            })));
    }

    partial void OnWebcamModeChanged(CameraMode? value)
    {
        if (value is null || WebcamSource(Studio.Collection) is not { } src || RunsAt(src, value)) return;
        Edit(c =>
        {
            if (c.Source(src.Id) is not { } s) return;
            s.Settings["width"] = value.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
            s.Settings["height"] = value.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
            s.Settings["fps"] = value.Fps.ToString(System.Globalization.CultureInfo.InvariantCulture);
            s.Settings["format"] = value.Format;
        });
    }

    /// <summary>The engine reported the card camera's controls, or a format it refuses: the card is filled again.</summary>
    private void OnCameraReport(string sourceId) => Application.Current?.Dispatcher.BeginInvoke(() =>
    {
        if (WebcamSource(Studio.Collection)?.Id == sourceId) FillWebcamCard();
    });

    [RelayCommand]
    private void ResetCameraControl(CameraControlRow? row) => row?.Reset();

    [RelayCommand]
    private void CloseWebcamCard() => WebcamCard = null;

    [RelayCommand]
    private void TogglePipSwap() => PipSwapped = !PipSwapped;

    [RelayCommand]
    private void TogglePipHidden() => PipHidden = !PipHidden;

    /// <summary>The engine's picture, while it shares one.</summary>
    [ObservableProperty] private ImageSource? _previewImage;
    /// <summary>The engine's last error, or why it is not running.</summary>
    [ObservableProperty] private string _studioStatus = "";
    /// <summary>The studio stopped and stays stopped until restarted.</summary>
    public bool CanRestart => Studio.Stopped is not null;

    /// <summary>On the thread pool, as the engine can take up to 15 seconds to connect.</summary>
    [RelayCommand]
    private void RestartStudio() => Task.Run(Studio.Restart);
    private StudioPreview? _preview;
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(15) };

    private void OnPreviewReady(ReadyMessage r) => Application.Current?.Dispatcher.BeginInvoke(() => OpenPreview(r));

    private void OpenPreview(ReadyMessage? r)
    {
        _preview?.Dispose();
        _preview = null;
        PreviewImage = null;
        _previewTimer.Stop();
        if (r is null) return;
        try { _preview = new StudioPreview(r); }
        catch (Exception e) { _s.Log.Log("studio: the preview could not be opened: " + e.Message); return; }
        PreviewImage = _preview.Bitmap;
        _previewTimer.Start();
    }

    /// <summary>Each channel's peak after and before its effects, and what its compressor took off.</summary>
    private void OnMeters(MetersMessage m) => Application.Current?.Dispatcher.BeginInvoke(() =>
    {
        foreach (var a in Audio)
        {
            a.Level = m.PeakDb.GetValueOrDefault(a.Id, -100);
            a.InLevel = m.PeakDb.GetValueOrDefault(a.Id + ":in", -100);
            a.ReductionDb = m.PeakDb.GetValueOrDefault(a.Id + ":gr");
        }
    });

    /// <summary>A source's state goes to its layers, a sound channel's to its audio row.</summary>
    private void OnSourceState(SourceStateMessage ss) => Application.Current?.Dispatcher.BeginInvoke(() =>
    {
        foreach (var r in Layers.Where(r => r.SourceId == ss.SourceId)) { r.State = ss.Reason; r.HasProblem = ss.State == "failed"; }
        foreach (var a in Audio.Where(a => a.Id == ss.SourceId)) a.State = ss.Reason;
    });

    private void OnStudioError(string text) => Application.Current?.Dispatcher.BeginInvoke(() => StudioStatus = text);

    private void OnRunningChanged() => Application.Current?.Dispatcher.BeginInvoke(() =>
    {
        StudioStatus = Studio.Running ? "" : Studio.Stopped ?? "The studio stopped.";
        OnPropertyChanged(nameof(CanRestart));
        if (!Studio.Running) OpenPreview(null);
    });

    public void Dispose()
    {
        Studio.PreviewReady -= OnPreviewReady;
        Studio.Meters -= OnMeters;
        Studio.SourceState -= OnSourceState;
        Studio.Error -= OnStudioError;
        Studio.RunningChanged -= OnRunningChanged;
        OpenPreview(null);
        Studio.CameraControlsChanged -= OnCameraReport;
        Studio.CameraFormatLearned -= OnCameraReport;
        Studio.Changed -= OnStudioChanged;
        Studio.SceneSwitched -= OnStudioChanged;
        Studio.Stats -= OnStats;
        Live.Dispose();
    }
}

/// <summary>The card of one layer: its filters, in order, each feeding the next.</summary>
public sealed class LayerEditor
{
    private readonly Action<Action<StudioCollection>> _edit;

    /// <summary><paramref name="edit"/> hands a change to the studio as the page's own edit.</summary>
    public LayerEditor(StudioCollection collection, LayerRow row, Action<Action<StudioCollection>> edit)
    {
        _edit = edit;
        Row = row;
        foreach (var f in Item(collection)?.Filters ?? []) Filters.Add(new FilterRow(f, Save));
    }

    public LayerRow Row { get; }
    public ObservableCollection<FilterRow> Filters { get; } = [];

    private SceneItem? Item(StudioCollection c) => c.Scenes.SelectMany(s => s.Items).FirstOrDefault(i => i.Id == Row.ItemId);

    /// <summary>Puts a filter of this kind at the end of the chain, opened.</summary>
    public void AddFilter(FilterKind kind)
    {
        Filters.Add(new FilterRow(LayerFilter.New(kind), Save, expanded: true));
        Save();
    }

    /// <summary>Copies the chain for <see cref="FilterClipboard"/>.</summary>
    public void Copy() => FilterClipboard.Filters = Filters.Select(f => f.Model.Copy()).ToList();

    /// <summary>Puts the copied filters at the end of the chain, each with an id of its own.</summary>
    public void Paste()
    {
        if (!FilterClipboard.HasFilters) return;
        foreach (var f in FilterClipboard.Paste()) Filters.Add(new FilterRow(f, Save));
        Save();
    }

    /// <summary>Hands the chain as it stands to the studio.</summary>
    private void Save() => _edit(c =>
    {
        if (Item(c) is { } item) item.Filters = Filters.Select(f => f.Model).ToList();
    });
}
