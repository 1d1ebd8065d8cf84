/*
 * Finds the hardware video encoders that actually work. It lists ffmpeg's encoders, keeps the
 * names with a known hardware suffix and encodes one generated frame with each; encoders whose
 * trial fails are dropped.
 */
namespace IaVideoCutty.Services.Hardware;

public sealed record HardwareCapabilities(IReadOnlyList<string> HardwareEncoders);

public sealed class HardwareCapabilitiesHolder
{
    public HardwareCapabilities? Value { get; private set; }

    public async Task DetectAsync(IFfmpegService ffmpeg)
    {
        string list = await FfmpegService.RunToolAsync("ffmpeg", "-hide_banner -encoders", null, default);
        var working = new List<string>();
        // Matches video-encoder lines, which start with a space and V in the flags column; "
        // V....D h264_nvenc ..." captures h264_nvenc.
        foreach (Match m in Regex.Matches(list, @"^ V\S*\s+(\S+_(?:nvenc|qsv|vaapi|amf|videotoolbox|v4l2m2m|mf))\s", RegexOptions.Multiline))
        {
            try
            {
                // The output goes to the null muxer, so the trial writes no file.
                await ffmpeg.RunAsync($"-f lavfi -i color -frames:v 1 -c:v {m.Groups[1].Value} -f null -");
                working.Add(m.Groups[1].Value);
            }
            catch (InvalidOperationException) { }
        }
        Value = new HardwareCapabilities(working);
    }
}
