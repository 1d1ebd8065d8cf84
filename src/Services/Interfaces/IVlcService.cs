/*
 * Reads the player position and track lists, and applies navigation commands.
 */
namespace IaVideoCutty.Services.Interfaces;

public interface IVlcService
{
    TimeSpan CurrentPosition { get; }
    IReadOnlyList<string> GetAudioTracks();
    IReadOnlyList<string> GetSubtitleTracks();
    void ExecuteNavCommand(VlcNavCommand command);
}
