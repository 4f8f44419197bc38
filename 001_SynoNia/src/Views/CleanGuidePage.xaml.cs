using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>The clean install guide for the video driver, step by step.</summary>
public partial class CleanGuidePage : UserControl
{
    public CleanGuidePage() => InitializeComponent();
}
