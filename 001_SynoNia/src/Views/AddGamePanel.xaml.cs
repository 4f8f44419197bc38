using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>Adds a game by its program file.</summary>
public partial class AddGamePanel : UserControl
{
    public AddGamePanel() => InitializeComponent();
}
