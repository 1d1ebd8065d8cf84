/*
 * Reports whether the model file exists and transcribes media with progress and cancellation.
 */
namespace IaVideoCutty.Services.Interfaces;

public interface IWhisperService
{
    bool IsModelDownloaded();

    Task<string> TranscribeAsync(
        string filePath, string language, string? model, IProgress<ProgressUpdate>? progress, CancellationToken ct);
}
