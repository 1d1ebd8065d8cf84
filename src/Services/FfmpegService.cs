/*
 * Runs the ffmpeg and ffprobe tools as child processes. RunToolAsync is the shared core: it reads
 * stdout and stderr concurrently and turns ffmpeg's -progress output into a fraction, using the
 * input duration that stderr reports. It kills the process tree on cancellation and throws with
 * the last stderr lines on a non-zero exit. ProbeMetadataAsync parses ffprobe's JSON into
 * VideoMetadata, and IsAvailable is settled once by running ffmpeg -version.
 */
using System.Globalization;

namespace IaVideoCutty.Services;

public sealed class FfmpegService : IFfmpegService
{
    // Off the caller's context: the UI thread may block here.
    public bool IsAvailable { get; } =
        Task.Run(() => RunToolAsync("ffmpeg", "-version", null, default)).ContinueWith(t => t.IsCompletedSuccessfully).Result;

    /// <summary>
    /// -progress pipe:1 writes key=value lines to stdout for RunToolAsync to read, and -nostdin
    /// stops ffmpeg from reading the console.
    /// </summary>
    public Task RunAsync(string arguments, IProgress<double>? progress = null, CancellationToken ct = default) =>
        RunToolAsync("ffmpeg", $"-nostdin -hide_banner -progress pipe:1 {arguments}", progress, ct);

    public async Task<VideoMetadata> ProbeMetadataAsync(string path, CancellationToken ct = default)
    {
        using JsonDocument probe = JsonDocument.Parse(
            await RunToolAsync("ffprobe", $"-v error -of json -show_format -show_streams \"{path}\"", null, ct));
        JsonElement format = probe.RootElement.GetProperty("format");
        // A missing duration or size counts as zero, and the duration is parsed with the invariant
        // culture. Each stream becomes one line of its non-null parts, for example "0: video mpeg4
        // 160x120 @ 25/1 fps", with a language tag appended when one is present.
        return new VideoMetadata
        {
            FilePath = path,
            Duration = TimeSpan.FromSeconds(double.Parse(Value(format, "duration") ?? "0", CultureInfo.InvariantCulture)),
            SizeBytes = long.Parse(Value(format, "size") ?? "0"),
            Format = Value(format, "format_name") ?? string.Empty,
            Streams = [.. probe.RootElement.GetProperty("streams").EnumerateArray().Select(s => string.Join(" ",
                ((string?[])[$"{Value(s, "index")}:", Value(s, "codec_type"), Value(s, "codec_name"),
                    Value(s, "width") is { } w ? $"{w}x{Value(s, "height")} @ {Value(s, "avg_frame_rate")} fps" : null,
                    s.TryGetProperty("tags", out JsonElement tags) ? Value(tags, "language") : null]).OfType<string>()))]
        };
    }

    /// <summary>
    /// ToString gives a string's raw value or a number's text, so numeric and string fields read
    /// the same way.
    /// </summary>
    private static string? Value(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) ? value.ToString() : null;

    /// <summary>
    /// Cancellation kills the whole process tree. The reads then end, and the token check after
    /// exit throws OperationCanceledException instead of reporting a failure.
    /// </summary>
    internal static async Task<string> RunToolAsync(string tool, string arguments, IProgress<double>? progress, CancellationToken ct)
    {
        using Process process = Process.Start(new ProcessStartInfo(tool, arguments)
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        using CancellationTokenRegistration kill = ct.Register(() => process.Kill(true));
        var errors = new List<string>();
        double duration = 0;
        // stderr is drained on its own task so that neither pipe fills up and stalls the tool
        // while stdout is read.
        Task readErrors = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync() is { } line)
            {
                errors.Add(line);
                // Only the first Duration line sets the total; "Duration: 00:01:30.50" gives 90.5
                // s.
                if (Regex.Match(line, @"Duration: (\d+:\d\d:\d\d\.\d+)") is { Success: true } m && duration == 0)
                    duration = TimeSpan.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).TotalSeconds;
            }
        });
        var output = new StringBuilder();
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            output.AppendLine(line);
            // out_time_us is in microseconds, so out_time_us=45250000 against 90.5 s reports 0.5.
            // Values are clamped to 0–1, and nothing is reported until a duration is known.
            if (duration > 0 && line.StartsWith("out_time_us=") && long.TryParse(line[12..], out long us))
                progress?.Report(Math.Clamp(us / 1e6 / duration, 0, 1));
        }
        await readErrors;
        await process.WaitForExitAsync();
        // Cancellation is checked only after exit, so a killed process surfaces as a cancellation
        // rather than as a failed run.
        ct.ThrowIfCancellationRequested();
        // Only the last five stderr lines go into the message.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{tool} failed: {string.Join("\n", errors.TakeLast(5))}");
        return output.ToString();
    }
}
