namespace SynoNia.ViewModels;

/// <summary>
/// The DISCORD page. It holds nothing itself: the main window keeps the one Discord host alive and
/// shows it while this is the page (see MainViewModel.ShowDiscordView).
/// </summary>
public sealed class DiscordViewModel
{
}
