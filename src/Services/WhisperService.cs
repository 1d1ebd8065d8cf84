/*
 * Transcribes a media file into an SRT beside it. ffmpeg first extracts mono 16 kHz 16-bit PCM to
 * a temporary WAV, then Whisper.net runs the chosen ggml model over it, and each segment becomes a
 * numbered cue. Progress is reported in three phases, and the WAV is deleted however the run ends.
 */
using Whisper.net;

namespace IaVideoCutty.Services;

public sealed class WhisperService(IConfigService config, IFfmpegService ffmpeg) : IWhisperService
{
    public bool IsModelDownloaded() => File.Exists(config.Current.WhisperModelPath);

    public async Task<string> TranscribeAsync(
        string filePath, string language, string? model, IProgress<ProgressUpdate>? progress, CancellationToken ct)
    {
        // A named model is looked up beside the configured one, so "small" loads ggml-small.bin
        // from the same folder.
        string modelPath = model is null
            ? config.Current.WhisperModelPath
            : Path.Combine(Path.GetDirectoryName(config.Current.WhisperModelPath)!, $"ggml-{model}.bin");
        string wav = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.wav");
        try
        {
            await ffmpeg.RunAsync($"-i \"{filePath}\" -vn -ar 16000 -ac 1 -c:a pcm_s16le \"{wav}\"",
                new Progress<double>(f => progress?.Report(new(f, "Preprocessing audio"))), ct);
            progress?.Report(new(0, "Loading model"));
            using WhisperFactory factory = WhisperFactory.FromPath(modelPath);
            await using WhisperProcessor processor = factory.CreateBuilder().WithLanguage(language)
                .WithProgressHandler(p => progress?.Report(new(p / 100.0, "Transcribing"))).Build();
            await using FileStream audio = File.OpenRead(wav);
            var srt = new StringBuilder();
            int cue = 0;
            // Cue times use comma milliseconds, as in 00:00:03,200.
            await foreach (SegmentData segment in processor.ProcessAsync(audio, ct))
                srt.Append($"{++cue}\n{segment.Start:hh\\:mm\\:ss\\,fff} --> {segment.End:hh\\:mm\\:ss\\,fff}\n{segment.Text.Trim()}\n\n");
            // clip.mp4 transcribed in en is saved as clip.en.srt, replacing any existing file.
            string output = Path.ChangeExtension(filePath, $".{language}.srt");
            await File.WriteAllTextAsync(output, srt.ToString(), ct);
            return output;
        }
        finally
        {
            File.Delete(wav);
        }
    }
}
