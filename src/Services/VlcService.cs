/*
 * Wraps one LibVLC instance and its media player, shared by the video view and the chat.
 * Core.Initialize loads the native libraries before LibVLC is created. Play swaps in new media,
 * and ExecuteNavCommand maps action names onto player calls.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;

namespace IaVideoCutty.Services;

public sealed class VlcService : IVlcService
{
    private readonly LibVLC _libVlc;

    public VlcService(params string[] options)
    {
        Core.Initialize();
        _libVlc = new LibVLC(options);
        Player = new MediaPlayer(_libVlc);
    }

    public MediaPlayer Player { get; }

    /// <summary>
    /// Player.Time can be negative, such as -1 with no media, so the position is clamped to zero.
    /// </summary>
    public TimeSpan CurrentPosition => TimeSpan.FromMilliseconds(Math.Max(0, Player.Time));

    public IReadOnlyList<string> GetAudioTracks() => Describe(Player.AudioTrackDescription);

    public IReadOnlyList<string> GetSubtitleTracks() => Describe(Player.SpuDescription);

    private static List<string> Describe(TrackDescription[] tracks) => tracks.Select(t => $"{t.Id}: {t.Name}").ToList();

    public void Play(string path)
    {
        // The player keeps its own reference to the media, so disposing the local one after Play
        // does not stop playback.
        using var media = new Media(_libVlc, path);
        Player.Play(media);
    }

    public void ExecuteNavCommand(VlcNavCommand command)
    {
        switch (command.Action)
        {
            case "play": Player.Play(); break;
            case "pause": Player.SetPause(true); break;
            // Seconds become milliseconds, so 42 gives 42000; a missing value seeks to the start.
            case "seek": Player.Time = (long)((command.Seconds ?? 0) * 1000); break;
            // A missing TrackId passes -1, which VLC treats as turning the track off.
            case "audio_track": Player.SetAudioTrack(command.TrackId ?? -1); break;
            case "subtitle_track": Player.SetSpu(command.TrackId ?? -1); break;
            default: throw new ArgumentException($"Unknown player action: {command.Action}");
        }
    }
}
