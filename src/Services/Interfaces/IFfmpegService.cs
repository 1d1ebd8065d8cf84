/*
 * Checks for ffmpeg, probes metadata and runs ffmpeg with progress and cancellation.
 */
namespace IaVideoCutty.Services.Interfaces;

public interface IFfmpegService
{
    bool IsAvailable { get; }
    Task<VideoMetadata> ProbeMetadataAsync(string path, CancellationToken ct = default);
    Task RunAsync(string arguments, IProgress<double>? progress = null, CancellationToken ct = default);
}
