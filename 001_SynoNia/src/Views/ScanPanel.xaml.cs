using System.Windows.Controls;

namespace SynoNia.Views;

public partial class ScanPanel : UserControl
{
    /// <summary>
    /// The games a scan found that need a choice of program file, each with its Add button.
    /// </summary>
    public ScanPanel() => InitializeComponent();
}
