using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>The Go Live destination choice of a <see cref="ViewModels.StreamViewModel"/>, on the Go Live panel and the studio page.</summary>
public partial class DestinationPicker : UserControl
{
    public DestinationPicker() => InitializeComponent();
}
