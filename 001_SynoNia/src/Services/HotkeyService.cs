using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using SynoNia.Core;
using SynoNia.Core.Hotkeys;
using SynoNia.Core.Studio;
using SynoNia.Core.Talkie;
using SynoNia.Views;

namespace SynoNia.Services;

// The shortcuts MELVITRA HQ watches: the talkies' mute and deafen, your stream's sources, the
// overlay. It holds no keyboard hook: GetAsyncKeyState reads whether a key is down, so typing
// into any app (PowerShell included) is never touched. The keys live in MELVITRA HQ; the talkies are
// commanded over their own pipes.
public sealed class HotkeyService : IDisposable
{
    private readonly AppServices _s;
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Starts empty so Apply and Dispose can release it before any configured watcher exists.
    /// </summary>
    private ShortcutWatcher _watcher = new([], TimeSpan.FromSeconds(1));
    private int[] _keys = [];
    private bool? _coughWasMuted;                            // hold-cough restores what it found

    public HotkeyService(AppServices s)
    {
        _s = s;
        MoveOldShortcuts();
        // Polling every 15 ms at Input priority. A key counts only if it is down at one of these
        // reads.
        _timer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(15) };
        _timer.Tick += (_, _) => Tick();
        Apply();
    }

    // Version one kept the talkies' shortcuts apart in its own settings: moved once into the
    // shared table (only keys the table does not already have win), old fields left behind.
    private void MoveOldShortcuts()
    {
        AppSettings st = _s.Settings;
        // HotkeysMoved makes the move run once. TryAdd keeps any combo the shared table already
        // holds.
        if (st.HotkeysMoved) return;
        foreach ((string key, string combo) in HotkeyCatalog.FromOldSettings(
                     st.TalkieMuteHotkey, st.TalkieDeafenHotkey, st.DiscordPushToTalkHotkey, st.DiscordShortcuts))
            st.Hotkeys.TryAdd(key, combo);
        st.HotkeysMoved = true;
        _s.SettingsStore.Save(st);
    }

    // (Re)installs every configured shortcut; settings call it after a change.
    public IReadOnlyList<string> Apply()
    {
        foreach (HotkeyEvent rel in _watcher.ReleaseAll()) Run(rel);     // nothing left held down
        List<(string Action, HotkeyKind Kind, ShortcutKey Key)> entries = [];
        foreach ((string action, string text) in _s.Settings.Hotkeys)
        {
            // Turned off, the shortcuts drive themselves and this app is not asked.
            if (action.StartsWith("talkie:", StringComparison.Ordinal) && _s.Settings.HideTalkie) continue;
            if (action.StartsWith("discord:", StringComparison.Ordinal) && _s.Settings.HideDiscord) continue;
            HotkeyKind kind = HotkeyCatalog.KindOf(action);
            ShortcutKey? key = ShortcutKey.Parse(text, kind != HotkeyKind.Press);     // holds need their own key
            // Combos that do not parse are dropped and not counted in the log line.
            if (key == null) continue;
            entries.Add((HotkeyCatalog.ActionOf(action), kind, key));
        }
        // A fresh watcher starts with nothing held, which is why the old one releases everything
        // first.
        _watcher = new ShortcutWatcher(entries, TimeSpan.FromSeconds(1));
        _keys = _watcher.Keys.ToArray();
        // With no entries the timer stops and nothing polls.
        if (entries.Count > 0) _timer.Start(); else _timer.Stop();
        _s.Log.Log($"hotkeys: {entries.Count} watched");
        return [];
    }

    private void Tick()
    {
        if (_keys.Length == 0) return;
        HashSet<int> down = new();
        foreach (int key in _keys)
            if ((GetAsyncKeyState(key) & 0x8000) != 0) down.Add(key);
        // Monotonic time, not the wall clock, so clock changes cannot shift the watcher's timings.
        foreach (HotkeyEvent e in _watcher.Tick(down.Contains, _clock.Elapsed)) Run(e);
    }

    private void Run(HotkeyEvent e)
    {
        // A failing action is logged and swallowed, so polling and later events carry on.
        try { RunUnsafe(e); }
        catch (Exception ex) { _s.Log.Log($"hotkey {e.Action} failed: {ex.Message}"); }
    }

    // Taps for everything except push-to-talk, push-to-mute and hold-cough. Stream sources are
    // decided when the combo is pressed (later reordering does not change what it does).
    private void RunUnsafe(HotkeyEvent e)
    {
        string action = e.Action;
        bool down = e.Kind == HotkeyEventKind.Pressed;
        if (action == "push-to-mute")
        {
            // Hold mutes and a release lets the mic return. MELVITRA HQ's channel follows the talkie
            // over its pipe, the state reporting back.
            if (!_s.Settings.HideTalkie) _s.Talkie.SendCommand(down ? "hold-mute" : "release-mute");
            if (!_s.Settings.HideDiscord) _s.DiscordView.HoldMute(down);
            // Press gives the low beep (muted), release the high one.
            Beep(!down);
            return;
        }
        if (action is "talkie:mute" or "talkie:deafen")
        {
            // "|quiet" is added when hotkey sounds are off, so the talkie stays silent as well.
            _s.Talkie.SendCommand((action == "talkie:mute" ? "toggle-mute" : "toggle-deafen") + (_s.Settings.HotkeySounds ? "" : "|quiet"));
            return;
        }
        if (action == "discord:ptt")
        {
            // The combo is read again from settings. If it is missing or does not parse, the press
            // does nothing.
            if (_s.Settings.Hotkeys.TryGetValue(action, out string? combo) && ShortcutKey.Parse(combo, true) is { } ptt)
                _s.DiscordView.PushToTalk(ptt, down);
            return;
        }
        if (action.StartsWith("discord:", StringComparison.Ordinal))     // everything but the two above is a tap
        {
            _s.DiscordView.RunAction(action["discord:".Length..]);
            Beep(true);
            return;
        }
        if (action == "overlay:toggle") { _s.Overlay.Toggle(); Beep(_s.Overlay.Visible); return; }
        // Not awaited: polling carries on while the go-live flow runs.
        if (action == "stream:golive") { _ = GoLiveOrStopAsync(); return; }
        if (action == "stream:cough")
        {
            Cough(down);
            return;
        }
        if (action.StartsWith("stream:mute:", StringComparison.Ordinal)) { ToggleChannel(action["stream:mute:".Length..]); return; }
        if (action.StartsWith("stream:scene:", StringComparison.Ordinal)) { _s.Studio.SwitchScene(action["stream:scene:".Length..]); Beep(true); return; }
    }

    // One combo goes live when off air and stops when on, so a button that shows "Go live /
    // Stop streaming" is the thing that happens. Going live runs the whole Go Live flow
    // (studio/OBS); the live flag the poller keeps anyway makes the press safe while it is
    // still starting.
    private async Task GoLiveOrStopAsync()
    {
        if (Application.Current?.MainWindow is not MainWindow main) return;
        if (_s.Stream.IsLive) { await main.ViewModel.StopStreamAsync(); Beep(false); App.ShowPopup("Stream", "The stream stopped (your shortcut).", () => main.ViewModel.OpenGoLive()); return; }
        // Studio when available, else the profile's talkie capture if it is non-empty, else
        // "game".
        string capture = _s.Studio.Available ? "studio" : _s.Stream.Profile.TalkieCapture is { Length: > 0 } tc ? tc : "game";
        Beep(true);
        await main.ViewModel.QuickGoLiveAsync(capture);
        App.ShowPopup("Stream", _s.Stream.IsLive ? "You are live (your shortcut)." : "Going live did not work: MELVITRA HQ shows why.", () => main.ViewModel.OpenGoLive());
    }

    // Pressed: the mic channel goes silent. Released: what it was. Remembered here, because
    // a setting value per release would fight manual changes.
    private void Cough(bool down)
    {
        if (down)
            _s.Studio.Update(c =>
            {
                AudioChannel? mic = MicChannel(c);
                if (mic == null) return;
                // Recorded only when a mic channel exists. Without one, the release finds null and
                // returns with no beep.
                _coughWasMuted = mic.Muted;
                mic.Muted = true;
            });
        else if (_coughWasMuted is { } was)
        {
            _coughWasMuted = null;
            _s.Studio.Update(c => { if (MicChannel(c) is { } mic) mic.Muted = was; });
        }
        else return;
        // Press beeps low, release beeps high.
        Beep(!down);
    }

    private void ToggleChannel(string id)
    {
        // Stays false when no channel has that id, which gives the high beep.
        bool muted = false;
        _s.Studio.Update(c =>
        {
            AudioChannel? ch = c.Audio.FirstOrDefault(x => x.Id == id);
            if (ch != null) { ch.Muted = !ch.Muted; muted = ch.Muted; }
        });
        Beep(!muted);
    }

    // The shared tone: one beep each way, ON high, OFF low.
    private void Beep(bool high)
    {
        if (!_s.Settings.HotkeySounds) return;
        ShortcutTone.Play(high);
    }

    public void Dispose()
    {
        _timer.Stop();
        // Polling stops first, then every held action gets its release, so push-to-mute and cough
        // do not stay engaged.
        foreach (HotkeyEvent rel in _watcher.ReleaseAll()) Run(rel);         // nothing left held down
    }

    internal static AudioChannel? MicChannel(StudioCollection c)
        => c.Audio.FirstOrDefault(x => x.Kind == AudioKind.Mic && x.SourceId == null);

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
}

// The shortcut beeps (880 up, 440 down, 90 ms), in memory for the clicks and the hotkeys.
internal static class ShortcutTone
{
    /// <summary>
    /// Both tones are built once, when the type is first used.
    /// </summary>
    private static readonly byte[] High = Make(880), Low = Make(440);
    private static System.Media.SoundPlayer? _player;

    public static void Play(bool high)
    {
        // Any failure drops the beep silently.
        try { _player = new System.Media.SoundPlayer(new MemoryStream(high ? High : Low)); _player.Play(); }
        catch { }
    }

    private static byte[] Make(double hz)
    {
        using MemoryStream ms = new();
        using BinaryWriter w = new(ms);
        w.Write("RIFF"u8);
        // 3969 samples at 44100 Hz is 90 ms. At 16-bit mono (2 bytes per sample), the data is 7938
        // bytes.
        const int samples = 3969, size = samples * 2;
        // The RIFF size counts everything after its own field: 36 header bytes plus data, 36 +
        // 7938 = 7974.
        w.Write(36 + size); w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16);
        // PCM (1), one channel, 44100 Hz, byte rate 44100 × 2 = 88200.
        w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(44100 * 2);
        // Block align 2 bytes, 16 bits per sample.
        w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(size);
        for (int i = 0; i < samples; i++)
        {
            // A linear fade over 352 samples (about 8 ms) at each end, so the tone starts and
            // stops without a click.
            double env = Math.Min(1, Math.Min(i, samples - 1 - i) / 352.0);
            // Peak at 0.18 of full scale, about 5898.
            w.Write((short)(Math.Sin(2 * Math.PI * hz * i / 44100.0) * env * 0.18 * 32767));
        }
        w.Flush();
        return ms.ToArray();
    }
}
