using CommunityToolkit.Mvvm.ComponentModel;

namespace SynoNia.ViewModels;

/// <summary>
/// One CPU in the stream's core picker: its number, whether it sits on the die the game
/// leaves alone, and whether the encoder may use it. Flipping it calls back.
/// </summary>
public sealed partial class CoreToggle : ObservableObject
{
    private readonly Action _changed;

    public CoreToggle(int cpu, bool onGameDie, Action changed)
    {
        Cpu = cpu;
        OnGameDie = onGameDie;
        _changed = changed;
    }

    public int Cpu { get; }
    public bool OnGameDie { get; }
    [ObservableProperty] private bool isOn;

    partial void OnIsOnChanged(bool value) => _changed();
}
