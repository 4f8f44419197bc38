using System.Windows.Controls;

namespace SynoNia.Views;

public partial class OverlayPanel : UserControl
{
    /// <summary>
    /// The overlay settings: what the overlay shows, its look and its place.
    /// </summary>
    public OverlayPanel() => InitializeComponent();
}
