using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>The Games page: one tile per game, with its art, status and buttons.</summary>
public partial class GamesPage : UserControl
{
    public GamesPage() => InitializeComponent();
}
