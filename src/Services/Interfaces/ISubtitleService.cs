/*
 * Subtitle file edits: shift timing, rescale to a new frame rate, convert the format, merge two
 * files and change the text encoding. Each takes an optional output path and returns the path it
 * wrote.
 */
namespace IaVideoCutty.Services.Interfaces;

public interface ISubtitleService
{
    Task<string> ShiftTimingAsync(string input, int offsetMs, string? output, CancellationToken ct);
    Task<string> ChangeFpsAsync(string input, double sourceFps, double targetFps, string? output, CancellationToken ct);
    Task<string> ConvertFormatAsync(string input, string targetFormat, string? output, CancellationToken ct);
    Task<string> MergeAsync(string input, string secondInput, string? output, CancellationToken ct);
    Task<string> ReencodeAsync(string input, string targetEncoding, string? output, CancellationToken ct);
}
