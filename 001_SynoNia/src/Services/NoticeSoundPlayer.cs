using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using SynoNia.Core.Notifications;

namespace SynoNia.Services;

// The sound a warning (or a Discord mention, with its own sound) arrives with: one of the
// sounds that ship in MELVITRA HQ, or the PC's own notification sound ("windows"). Never two at
// once; notices repeated within 1.5 seconds are skipped (mentions always play).
public sealed class NoticeSoundPlayer(AppServices s)
{
    private SoundPlayer? _player;
    private DateTime _last;

    // The Windows sound, fire and forget.
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? sound, IntPtr module, uint flags);
    private const uint SndAsync = 0x1, SndNoDefault = 0x2, SndAlias = 0x10000;

    public void PlayForNotice(bool mention = false)
    {
        DateTime now = DateTime.UtcNow;
        // Mentions also set _last, so a notice within 1.5 s after a mention is skipped too.
        if (!mention && now - _last < TimeSpan.FromSeconds(1.5)) return;
        _last = now;
        Play(mention ? s.Settings.MentionSound : s.Settings.NoticeSound, s.Settings.NoticeVolume);
    }

    public void Play(string id, int volume)
    {
        SynoNia.Core.Notifications.NoticeSound sound = Core.Notifications.NoticeSounds.ById(id);
        try
        {
            // _last is already updated, so a silent "none" or zero volume still holds back the
            // next notice.
            if (sound.Id == "none" || volume <= 0) return;
            // The Windows sound ignores the volume setting. SndNoDefault plays nothing, rather
            // than a fallback sound, when the alias is missing.
            if (sound.Id == "windows") { PlaySound("Notification.Default", IntPtr.Zero, SndAsync | SndNoDefault | SndAlias); return; }
            using Stream? res = Application.GetResourceStream(new Uri($"pack://application:,,,/Assets/Sounds/notice-{sound.Id}.wav"))?.Stream;
            if (res == null) return;
            using MemoryStream ms = new();
            // AtVolume works on a byte array, so the resource is copied out before its stream is
            // disposed.
            res.CopyTo(ms);
            // The previous shipped sound is stopped first, so two never overlap.
            _player?.Stop();
            _player?.Dispose();
            // The volume setting is applied by scaling the sound itself (see NoticeSounds).
            _player = new SoundPlayer(new MemoryStream(Core.Notifications.NoticeSounds.AtVolume(ms.ToArray(), volume)));
            _player.Play();
        }
        catch (Exception ex) { s.Log.Log("notice sound failed: " + ex.Message); }
    }
}
