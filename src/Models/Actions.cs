/*
 * Shapes that the AI's JSON action blocks deserialize into. An ExecutableAction carries a type and
 * only the payload that type uses, and enums travel as their names. ProgressUpdate pairs a 0–1
 * fraction with a label.
 */
using System.Text.Json.Serialization;

namespace IaVideoCutty.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ActionType { FfmpegExecute, VlcNavigate, Transcribe, SubtitleEdit, RefreshDirectory, IncludeCompanions, Chat }

/// <summary>
/// Every payload defaults to null, so a block that names only a type, such as RefreshDirectory,
/// still deserializes.
/// </summary>
public sealed record ExecutableAction(
    ActionType Type,
    FfmpegCommand? FfmpegCommand = null,
    VlcNavCommand? VlcNavCommand = null,
    string? TranscribeLanguage = null,
    SubtitleCommand? SubtitleCommand = null,
    List<string>? CompanionFileNames = null);

public sealed record FfmpegCommand(string Arguments, string? Description);

public sealed record VlcNavCommand(string Action, double? Seconds, int? TrackId);

public sealed record SubtitleCommand(
    string Operation, string InputPath, string? OutputPath, int? OffsetMs, double? SourceFps, double? TargetFps,
    string? TargetFormat, string? SecondInputPath, string? TargetEncoding);

public sealed record ProgressUpdate(double Fraction, string Label);
