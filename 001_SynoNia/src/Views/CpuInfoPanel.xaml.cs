using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>What this processor is and how the app splits it.</summary>
public partial class CpuInfoPanel : UserControl
{
    public CpuInfoPanel() => InitializeComponent();
}
