using System.Text.Json.Serialization;

namespace IaVideoCutty.Models;

[JsonConverter(typeof(JsonStringEnumConverter<ActionType>))]
public enum ActionType { FfmpegExecute, VlcNavigate, Transcribe, SubtitleEdit, RefreshDirectory, IncludeCompanions, Chat }

public sealed record ExecutableAction(
    ActionType Type,
    FfmpegCommand? FfmpegCommand = null,
    VlcNavCommand? VlcNavCommand = null,
    string? TranscribeLanguage = null,
    SubtitleCommand? SubtitleCommand = null,
    List<string>? CompanionFileNames = null);

public sealed record FfmpegCommand(string Arguments, string? Description);

public sealed record VlcNavCommand(string Action, double? Seconds = null, int? TrackId = null);

public sealed record SubtitleCommand(
    string Operation,
    string InputPath,
    string? OutputPath = null,
    int? OffsetMs = null,
    double? SourceFps = null,
    double? TargetFps = null,
    string? TargetFormat = null,
    string? SecondInputPath = null,
    string? TargetEncoding = null);

public sealed record ProgressUpdate(double Fraction, string Label);
