using SynoNia.Core.Notifications;

namespace SynoNia.Tests;

public class NoticeTests
{
    [Fact]
    public void ANoticeIsACardInTheActiveWindowAndAPopupAndFlashBehindIt()
    {
        var notice = new Notice(NoticeSource.Talkie, NoticeKind.Mention, "Room", "hi");
        // With the second flag set a notice is only a card. With the third flag also set it is
        // dropped.
        Assert.Equal(NoticeWays.Card, Attention.Decide(notice, new(true, true, false), popupsOn: true));
        Assert.Equal(NoticeWays.None, Attention.Decide(notice, new(true, true, true), true));
        // A Discord room notice keeps its card while the Discord tab is in view.
        var room = new Notice(NoticeSource.Discord, SynoNia.Core.Discord.DiscordPopups.KindOf("Ana (#general, Night Road)"), "Ana", "hi");
        Assert.Equal(NoticeWays.Card, Attention.Decide(room, new(true, true, true), true));
        // With the second flag clear, the notice pops up and flashes.
        Assert.Equal(NoticeWays.Popup | NoticeWays.Flash, Attention.Decide(notice, new(true, false, false), true));
        // While a game runs with overGames off, only the flash is kept.
        Assert.Equal(NoticeWays.Flash, Attention.Decide(notice, new(true, false, false, GameRunning: true), true, overGames: false));
        // Quiet mode drops the popup but keeps the flash.
        Assert.Equal(NoticeWays.Flash, Attention.Decide(notice, new(true, false, false), true, quiet: true));
    }
}
