using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>The co-stream requests of a <see cref="ViewModels.StreamViewModel"/> with Allow, Say no and Remove, on the Go Live panel and the studio page.</summary>
public partial class CoStreamRequestList : UserControl
{
    public CoStreamRequestList() => InitializeComponent();
}
