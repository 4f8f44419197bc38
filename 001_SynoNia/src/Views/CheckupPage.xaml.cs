using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>The Check-up page: the findings group by group, each with the buttons its result allows.</summary>
public partial class CheckupPage : UserControl
{
    public CheckupPage() => InitializeComponent();
}
