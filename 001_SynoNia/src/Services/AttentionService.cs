/*
 * Turns incoming notices into on-screen attention and keeps the unread marks current. Raise reads
 * the main window's state and lets Attention.Decide choose the ways (in-window card, screen popup,
 * taskbar flash), then shows them and plays a sound. RefreshUnread pushes the combined unread flag
 * to the tray dot and the window badge whenever either source reports a change. A setting that
 * hides a source silences both its notices and its share of the unread flag.
 */
using System.Windows;
using SynoNia.Core.Notifications;
using SynoNia.Views;

namespace SynoNia.Services;

public sealed class AttentionService
{
    private readonly AppServices _s;
    public NoticeSoundPlayer Sounds { get; }

    public AttentionService(AppServices s)
    {
        _s = s;
        Sounds = new NoticeSoundPlayer(s);
        s.Talkie.UnreadChanged += RefreshUnread;
        s.Discord.UnreadChanged += RefreshUnread;
    }

    public bool Unread => (_s.Talkie.Unread && !_s.Settings.HideTalkie) || (_s.Discord.Unread && !_s.Settings.HideDiscord);

    public void RefreshUnread()
    {
        // Posted to the UI dispatcher so the event can come from any thread. Unread is read when
        // the callback runs, not when it is queued, and without an Application nothing happens.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            (Application.Current as App)?.SetTrayDot(Unread);
            (Application.Current?.MainWindow as MainWindow)?.SetUnreadBadge(Unread);
        });
    }

    public void Raise(Notice notice, Action open, bool quiet = false)
    {
        // A busy Talkie silences the sound for every notice, whatever the caller passed.
        quiet |= _s.Talkie.Busy;
        var w = App.IsSnapshot ? null : Application.Current?.MainWindow as MainWindow;
        // Without a main window, or in snapshot mode, the notice is dropped entirely: nothing is
        // counted, shown or logged.
        if (w == null) return;
        var visible = w.IsVisible;
        var inForeground = visible && w.IsActive && w.WindowState != WindowState.Minimized;
        var inGame = false;
        // The game check only runs when the window is not in front, and any failure counts as not
        // in a game.
        if (!inForeground) { try { inGame = _s.Stream.RunningGameName() != null; } catch { } }
        var lookingAtSource = w.ViewModel.IsLookingAt(notice.Source);
        var attention = new AttentionView(visible, inForeground, lookingAtSource, inGame);

        var switchedOff = notice.Source == NoticeSource.Talkie
            ? _s.Settings.HideTalkie : _s.Settings.HideDiscord;
        if (switchedOff) return;

        var popupsWanted = notice.Source == NoticeSource.Talkie
            ? _s.Settings.TalkiePopups : _s.Settings.DiscordPopups;
        var ways = Attention.Decide(notice, attention, popupsWanted, quiet,
            _s.Settings.ScreenPopupsOverGames);

        if (notice.Source == NoticeSource.Talkie)
        {
            // Counted whenever the user cannot be reading it, meaning the window is inactive or
            // another view is shown.
            if (!attention.WindowActive || !attention.LookingAtSource)
                w.ViewModel.CountTalkieNotice();
        }
        var mention = notice.Kind == NoticeKind.Mention;
        // Example: a Talkie mention with an empty title gives "@ TALKIE · New message".
        var title = (mention ? "@ " : "") +
                    (notice.Source == NoticeSource.Talkie ? "TALKIE" : "DISCORD") + " · "
                    + (notice.Title.Length > 0 ? notice.Title : "New message");
        var body = notice.Body;
        if (ways.HasFlag(NoticeWays.Card))
            w.ShowNotice(new NoticeItem(notice.Source, title, body, open, mention));
        if (ways.HasFlag(NoticeWays.Popup))
            App.ShowScreenNotice(new NoticeItem(notice.Source, title, body, open, mention));
        if (ways.HasFlag(NoticeWays.Flash))
            w.FlashTaskbar();
        // Sound follows any shown way unless quiet. A None decision stays silent but is still
        // logged below.
        if (ways != NoticeWays.None && !quiet)
            Sounds.PlayForNotice(mention);
        _s.Log.Log($"notice: {notice.Source} {notice.Kind} -> {ways}");
    }
}
