using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SynoNia.Core.Talkie;
using SynoNia.ViewModels;

namespace SynoNia.Views;

/// <summary>The Settings page: one section at a time, picked from the list on its left.
/// A hotkey box records the keys pressed while it has focus.</summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage() => InitializeComponent();

    private SettingsViewModel? Vm => DataContext as SettingsViewModel;

    private void Hotkey_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        // Alt combinations arrive as System keys.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier on its own waits for the key that goes with it.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;
        if ((sender as FrameworkElement)?.Tag is string id)
            Vm?.RecordHotkey(id, Modifiers(), KeyInterop.VirtualKeyFromKey(key));
    }

    private void Hotkey_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The left button only puts the box in focus; the middle and side buttons are recorded.
        int vk = e.ChangedButton switch
        {
            MouseButton.Middle => 0x04,
            MouseButton.XButton1 => 0x05,
            MouseButton.XButton2 => 0x06,
            _ => 0,
        };
        if (vk == 0 || (sender as FrameworkElement)?.Tag is not string id) return;
        e.Handled = true;
        Vm?.RecordHotkey(id, Modifiers(), vk);
    }

    private void ClearHotkey_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string id) Vm?.ClearHotkey(id);
    }

    private static HotkeyModifiers Modifiers()
    {
        var m = HotkeyModifiers.None;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) m |= HotkeyModifiers.Alt;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) m |= HotkeyModifiers.Control;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) m |= HotkeyModifiers.Shift;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) m |= HotkeyModifiers.Win;
        return m;
    }
}
