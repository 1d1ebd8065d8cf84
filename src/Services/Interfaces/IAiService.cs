/*
 * Conversation with the AI: stream a reply in the context of the current video, then parse that
 * reply into actions. Clearing drops the history.
 */
using IaVideoCutty.Services.Hardware;

namespace IaVideoCutty.Services.Interfaces;

public interface IAiService
{
    void ClearConversation();

    IAsyncEnumerable<string> StreamResponseAsync(
        string userText, string? filePath, TimeSpan position, VideoMetadata? metadata,
        IReadOnlyList<string> audioTracks, IReadOnlyList<string> subtitleTracks,
        IReadOnlyList<string>? pendingCompanions, bool whisperAvailable, HardwareCapabilities? hardware,
        CancellationToken ct);

    IReadOnlyList<ExecutableAction> ParseLastResponse();
}
