using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using SynoNia.Core.Notifications;

namespace SynoNia.Services;

/// <summary>
/// Plays the notice sound. A new sound replaces the one playing rather than stacking, and notices
/// within 1.5 s of the last one play nothing.
/// </summary>
public sealed class NoticeSoundPlayer
{
    private readonly AppServices _s;
    private SoundPlayer? _player;
    private DateTime _last = DateTime.MinValue;

    public NoticeSoundPlayer(AppServices s) => _s = s;

    public void PlayForNotice()
    {
        var now = DateTime.UtcNow;
        // UTC, so a clock change for daylight saving cannot skip or double a sound.
        if (now - _last < TimeSpan.FromSeconds(1.5))
        {
            return;
        }
        // Only sounds that pass the gap move the stamp, so a steady stream plays about every 1.5
        // s.
        _last = now;
        Play(_s.Settings.NoticeSound, _s.Settings.NoticeVolume);
    }

    /// <summary>
    /// Play itself has no rate limit.
    /// </summary>
    public void Play(string id, int volume)
    {
        var sound = NoticeSounds.ById(id);
        try
        {
            // Volume 0 or below plays nothing; the upper range is left to AtVolume.
            if (sound.Id == "none" || volume <= 0)
            {
                return;
            }
            if (sound.Id == "windows")
            {
                // Async + no-default, so a missing system sound plays nothing.
                PlaySound("Notification.Default", IntPtr.Zero, SndAsync | SndNoDefault | SndAlias);
                return;
            }
            // From a packaged resource, not a user-mutable filesystem path.
            using var stream = System.Windows.Application.GetResourceStream(
                new Uri($"pack://application:,,,/Assets/Sounds/notice-{sound.Id}.wav"))?.Stream;
            // An id with no bundled wav plays nothing and logs nothing.
            if (stream is null)
            {
                return;
            }
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            // The previous player is stopped before replacing it, so sounds never overlap.
            _player?.Stop();
            _player?.Dispose();
            // Scaled at play time, so the current volume setting applies.
            _player = new SoundPlayer(new MemoryStream(NoticeSounds.AtVolume(buffer.ToArray(), volume)));
            _player.Play();
        }
        catch (Exception e)
        {
            _s.Log.Log("notice sound failed: " + e.Message);
        }
    }

    private const uint SndAsync = 0x0001;
    private const uint SndNoDefault = 0x0002;
    private const uint SndAlias = 0x00010000;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? sound, IntPtr module, uint flags);
}
