using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>One game's own page: its art, where it lives, its playtime and its pinning switch.</summary>
public partial class GameDetailPage : UserControl
{
    public GameDetailPage() => InitializeComponent();
}
