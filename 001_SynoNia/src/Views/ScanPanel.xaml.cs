using System.Windows.Controls;

namespace SynoNia.Views;

public partial class ScanPanel : UserControl
{
    /// <summary>
    /// Its XAML holds only an empty Grid, and this only loads it.
    /// </summary>
    public ScanPanel() => InitializeComponent();
}
