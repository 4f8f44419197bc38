namespace SynoNia.ViewModels;

/// <summary>
/// The TALKIE page. It holds nothing itself: the main window keeps the one TALKIE host alive and
/// shows it while this is the page (see MainViewModel.ShowTalkieView).
/// </summary>
public sealed class TalkieViewModel
{
}
