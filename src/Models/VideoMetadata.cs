/*
 * Probe results for one media file, which ToSummary renders as a text block.
 */
namespace IaVideoCutty.Models;

public sealed class VideoMetadata
{
    public required string FilePath { get; init; }
    public TimeSpan Duration { get; init; }
    public long SizeBytes { get; init; }
    public string Format { get; init; } = string.Empty;
    public IReadOnlyList<string> Streams { get; init; } = [];
    /// <summary>
    /// The only settable list, so it can be filled in after construction.
    /// </summary>
    public IReadOnlyList<string> CompanionFiles { get; set; } = [];

    /// <summary>
    /// Size is divided by 1,048,576, so 5,242,880 bytes prints as 5.0 MB.
    /// </summary>
    public string ToSummary() =>
        $"""
        File: {FilePath} ({Format}, {Duration:hh\:mm\:ss\.fff}, {SizeBytes / 1048576.0:0.0} MB)
        Streams: {string.Join("; ", Streams)}
        Companion files: {(CompanionFiles.Count > 0 ? string.Join(", ", CompanionFiles) : "none")}
        """;
}
