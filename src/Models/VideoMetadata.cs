namespace IaVideoCutty.Models;

public sealed class VideoMetadata
{
    public required string FilePath { get; init; }
    public TimeSpan Duration { get; init; }
    public long SizeBytes { get; init; }
    public string Format { get; init; } = string.Empty;
    public string? VideoCodec { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double FrameRate { get; init; }
    public IReadOnlyList<string> AudioStreams { get; init; } = [];
    public IReadOnlyList<string> SubtitleStreams { get; init; } = [];
    public IReadOnlyList<string> CompanionFiles { get; set; } = [];

    public string ToSummary() =>
        $"""
        File: {FilePath}
        Duration: {Duration:hh\:mm\:ss\.fff}, size: {SizeBytes / 1048576.0:0.0} MB, container: {Format}
        Video: {VideoCodec ?? "none"} {Width}x{Height} @ {FrameRate:0.###} fps
        Audio streams: {(AudioStreams.Count > 0 ? string.Join("; ", AudioStreams) : "none")}
        Subtitle streams: {(SubtitleStreams.Count > 0 ? string.Join("; ", SubtitleStreams) : "none")}
        Companion files: {(CompanionFiles.Count > 0 ? string.Join(", ", CompanionFiles) : "none")}
        """;
}
