/*
 * Edits subtitle files. Shift and frame-rate changes rewrite every timestamp in place and keep
 * each one's hour width, separator and fraction length. Conversion is left to ffmpeg, merge
 * renumbers the cues of two files by start time, and reencode writes the same text in another
 * encoding. Input is read as strict UTF-8 with a code page 1252 fallback. Without an output path,
 * results go beside the input as name.operation.ext.
 */
namespace IaVideoCutty.Services;

public sealed partial class SubtitleService(IFfmpegService ffmpeg) : ISubtitleService
{
    /// <summary>
    /// Adds code-page encodings, needed for the 1252 fallback and for encoding names passed to
    /// ReencodeAsync.
    /// </summary>
    static SubtitleService() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public Task<string> ShiftTimingAsync(string input, int offsetMs, string? output, CancellationToken ct) =>
        RetimeAsync(input, output, "shift", t => t + TimeSpan.FromMilliseconds(offsetMs), ct);

    /// <summary>
    /// Times are scaled by sourceFps/targetFps, so going from 25 to 24 fps turns 00:00:01,000 into
    /// 00:00:01,041.
    /// </summary>
    public Task<string> ChangeFpsAsync(string input, double sourceFps, double targetFps, string? output, CancellationToken ct) =>
        RetimeAsync(input, output, "change_fps", t => t * (sourceFps / targetFps), ct);

    public async Task<string> ConvertFormatAsync(string input, string targetFormat, string? output, CancellationToken ct)
    {
        // clip.srt converted to "ass" or ".ass" gives clip.convert.ass, and ffmpeg picks the
        // output format from that extension.
        output ??= Path.ChangeExtension(input, $".convert.{targetFormat.TrimStart('.')}");
        await ffmpeg.RunAsync($"-y -i \"{input}\" \"{output}\"", null, ct);
        return output;
    }

    public async Task<string> MergeAsync(string input, string secondInput, string? output, CancellationToken ct)
    {
        // The blank line keeps the two files' blocks apart. Blocks without --> are dropped, and
        // the stable sort keeps first-file order for equal starts, so merging a two-cue file with
        // itself numbers the copies 1, 2, 3, 4 in pairs.
        string both = await ReadAsync(input, ct) + "\n\n" + await ReadAsync(secondInput, ct);
        // Each cue from its timing line on, so the numbers are made anew.
        string merged = string.Concat(Regex.Split(both, @"\r?\n[ \t]*\r?\n").Where(b => b.Contains("-->"))
            .Select(b => b[(b.LastIndexOf('\n', b.IndexOf("-->")) + 1)..].Trim())
            .OrderBy(c => ToTime(Timestamp().Match(c))).Select((c, i) => $"{i + 1}\n{c}\n\n"));
        return await WriteAsync(input, output, "merge", merged, null, ct);
    }

    /// <summary>
    /// Reading happens first, and an unknown encoding name then throws before anything is written.
    /// </summary>
    public async Task<string> ReencodeAsync(string input, string targetEncoding, string? output, CancellationToken ct) =>
        await WriteAsync(input, output, "reencode", await ReadAsync(input, ct), Encoding.GetEncoding(targetEncoding), ct);

    private static async Task<string> RetimeAsync(
        string input, string? output, string operation, Func<TimeSpan, TimeSpan> retime, CancellationToken ct)
    {
        // Each timestamp is rebuilt from its retimed value, and negative results clamp to zero, so
        // shifting 00:00:01,000 by -1500 ms gives 00:00:00,000.
        string text = Timestamp().Replace(await ReadAsync(input, ct), m =>
        {
            TimeSpan t = retime(ToTime(m));
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            // A two-digit field holds centiseconds, so 1,041 ms written there becomes 04. Hours
            // are zero-padded to the original width, and the original separator is reused.
            string fraction = m.Groups[5].Length == 2 ? $"{t.Milliseconds / 10:00}" : $"{t.Milliseconds:000}";
            return $"{((int)t.TotalHours).ToString(new string('0', m.Groups[1].Length))}:{t.Minutes:00}:{t.Seconds:00}{m.Groups[4].Value}{fraction}";
        });
        return await WriteAsync(input, output, operation, text, null, ct);
    }

    /// <summary>
    /// Group 1 holds hours, 2 minutes, 3 seconds and 5 the fraction; a two-digit fraction is
    /// centiseconds, so 0:00:01.25 is 1 s 250 ms.
    /// </summary>
    private static TimeSpan ToTime(Match m) => new(0, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
        int.Parse(m.Groups[3].Value), int.Parse(m.Groups[5].Value) * (m.Groups[5].Length == 2 ? 10 : 1));

    private static async Task<string> ReadAsync(string path, CancellationToken ct)
    {
        byte[] bytes = await File.ReadAllBytesAsync(path, ct);
        // Strict decoding throws on invalid UTF-8, which selects the fallback; a leading
        // byte-order mark is removed.
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(bytes); }
    }

    private static async Task<string> WriteAsync(
        string input, string? output, string operation, string text, Encoding? encoding, CancellationToken ct)
    {
        // clip.srt with operation shift becomes clip.shift.srt.
        output ??= Path.ChangeExtension(input, $".{operation}{Path.GetExtension(input)}");
        // Without an explicit encoding, text is written as UTF-8 without a byte-order mark.
        await File.WriteAllTextAsync(output, text, encoding ?? new UTF8Encoding(false), ct);
        return output;
    }

    /// <summary>
    /// Hours may have any number of digits, minutes and seconds exactly two, and the fraction two
    /// or three.
    /// </summary>
    [GeneratedRegex(@"(\d+):(\d\d):(\d\d)([,.])(\d{2,3})")]
    private static partial Regex Timestamp();
}
