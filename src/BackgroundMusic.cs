/*
 * Plays one looping track chosen from the preferences and restarts playback only when the chosen
 * source changes.
 */
using System.IO;
using System.Windows.Media;

namespace IxdaRo.Launcher;

sealed class BackgroundMusic : IDisposable
{
    readonly MediaPlayer player = new();
    Uri? source;

    internal void Apply(LauncherPreferences preferences)
    {
        try
        {
            // The volume is clamped to the 0 to 1 range and applied even when the track stays the
            // same.
            player.Volume = Math.Clamp(preferences.Volume, 0, 1);
            var mode = WarcraftSoundtrack.Normalize(preferences.Music, preferences.MusicFile);
            // File.Exists returns false for null, so MusicFile is non-null here. Otherwise the
            // track, or null, comes from WarcraftSoundtrack.Find.
            var configured = mode == "local" &&
                File.Exists(preferences.MusicFile)
                ? preferences.MusicFile!
                : WarcraftSoundtrack.Find(mode);
            var next = configured is null
                ? null
                : new Uri(configured, UriKind.Absolute);
            if (source == next) return;
            // The handler is removed before each reopen, so Loop is never attached twice.
            player.MediaEnded -= Loop;
            player.Close();
            source = next;
            if (next is null) return;
            player.MediaEnded += Loop;
            player.Open(next);
            player.Play();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or UriFormatException)
        {
            player.Close();
            // Clearing the source lets the next Apply try again instead of matching the failed
            // one.
            source = null;
        }
    }

    void Loop(object? sender, EventArgs e)
    {
        player.Position = TimeSpan.Zero;
        player.Play();
    }

    public void Dispose() => player.Close();
}
