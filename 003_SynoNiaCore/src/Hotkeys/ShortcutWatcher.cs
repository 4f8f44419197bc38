namespace SynoNia.Core.Hotkeys;

/// <summary>What a watched shortcut did: which action, and pressed, released or long held.</summary>
public sealed record HotkeyEvent(string Action, HotkeyEventKind Kind);

/// <summary>
/// Turns polled key states into shortcut events. A <see cref="HotkeyKind.Press"/> reports
/// <see cref="HotkeyEventKind.Pressed"/> once per press; a <see cref="HotkeyKind.Hold"/> reports
/// Pressed when it goes down and <see cref="HotkeyEventKind.Released"/> when it comes up; a
/// <see cref="HotkeyKind.LongHold"/> reports <see cref="HotkeyEventKind.LongHeld"/> once it has
/// been held for the long-hold time, and nothing for a shorter press. A new watcher takes every
/// shortcut as up.
/// </summary>
public sealed class ShortcutWatcher
{
    private sealed class Binding(string action, HotkeyKind kind, ShortcutKey key)
    {
        public string Action { get; } = action;
        public HotkeyKind Kind { get; } = kind;
        public ShortcutKey Key { get; } = key;
        // When the current press began; null while up.
        public TimeSpan? DownSince;
        public bool LongReported;
    }

    private readonly List<Binding> _bindings;
    private readonly TimeSpan _longHold;

    public ShortcutWatcher(IEnumerable<(string Action, HotkeyKind Kind, ShortcutKey Key)> bindings, TimeSpan longHold)
    {
        _bindings = bindings.Select(b => new Binding(b.Action, b.Kind, b.Key)).ToList();
        _longHold = longHold;
    }

    /// <summary>Every virtual-key code to poll: each shortcut's key and modifiers, once.</summary>
    public IEnumerable<int> Keys => _bindings.SelectMany(b => b.Key.Polled()).Distinct();

    /// <summary>One poll: <paramref name="isDown"/> says which keys are down, <paramref name="now"/> is a steady clock.</summary>
    public IEnumerable<HotkeyEvent> Tick(Func<int, bool> isDown, TimeSpan now)
    {
        var events = new List<HotkeyEvent>();
        foreach (var b in _bindings)
        {
            if (b.Key.IsDown(isDown))
            {
                if (b.DownSince is null)
                {
                    b.DownSince = now;
                    b.LongReported = false;
                    if (b.Kind != HotkeyKind.LongHold) events.Add(new(b.Action, HotkeyEventKind.Pressed));
                }
                else if (b.Kind == HotkeyKind.LongHold && !b.LongReported && now - b.DownSince >= _longHold)
                {
                    b.LongReported = true;
                    events.Add(new(b.Action, HotkeyEventKind.LongHeld));
                }
            }
            else if (b.DownSince is not null)
            {
                b.DownSince = null;
                if (b.Kind == HotkeyKind.Hold) events.Add(new(b.Action, HotkeyEventKind.Released));
            }
        }
        return events;
    }

    /// <summary>Lets go of everything: a Released for each hold that is down, and every shortcut taken as up.</summary>
    public IEnumerable<HotkeyEvent> ReleaseAll()
    {
        var events = _bindings.Where(b => b.DownSince is not null && b.Kind == HotkeyKind.Hold)
            .Select(b => new HotkeyEvent(b.Action, HotkeyEventKind.Released)).ToList();
        foreach (var b in _bindings) b.DownSince = null;
        return events;
    }
}
