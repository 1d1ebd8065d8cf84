/*
 * Headless Avalonia tests of the chat view model, built through Harness. They cover loading files,
 * streaming and stopping chat, provider errors and starting Ollama, ordered action runs, seeking,
 * transcription and subtitle edits. Real ffmpeg, VLC and Whisper run on a test clip, and the tests
 * check both the chat messages and the files written beside the clip.
 */
using Avalonia.Headless.XUnit;
using static IaVideoCutty.Tests.Harness;

namespace IaVideoCutty.Tests;

public sealed class ChatViewModelTests
{
    [AvaloniaFact]
    public async Task LoadShowsTheSummaryAndPendingCompanionsOnce()
    {
        var (chat, _) = Create();
        string clip = NewClip();
        await chat.OnFileLoadedAsync(clip);
        await chat.OnFileLoadedAsync(clip);
        // Loading the same path twice adds its messages once: three in all, with the summary at
        // index 1 and the companion list at 2.
        Assert.Equal(3, chat.Messages.Count);
        Assert.Contains("0: video mpeg4 160x120 @ 25/1 fps", chat.Messages[1].Content);
        Assert.Contains("Companion files: clip.srt", chat.Messages[1].Content);
        Assert.EndsWith("\n  • other.mp3", chat.Messages[2].Content);

        // A failed load in between makes the clip new again, so its reload adds messages after the
        // error.
        await chat.OnFileLoadedAsync(Path.ChangeExtension(clip, ".mkv"));
        await chat.OnFileLoadedAsync(clip);
        Assert.StartsWith("Could not read the video", chat.Last(4));
    }

    [AvaloniaFact]
    public async Task ChatStreamsStopsNeedsAKeyAndStartsOllama()
    {
        ConfigService config = Config();
        var (chat, _) = Create(config);
        // The double space and the newline check that the reply keeps the text verbatim.
        string text = "cut the  first\nminute";
        await SendAsync(chat, text);
        Assert.Equal(("assistant", text), (chat.Messages[^1].Role, chat.Last()));

        chat.InputText = "stop";
        // Cancel is issued while the send is still running, and the awaited send then ends with
        // "Stopped.".
        Task send = chat.SendCommand.ExecuteAsync(null);
        chat.SendCancelCommand.Execute(null);
        await send;
        Assert.Equal("Stopped.", chat.Last());

        // With an empty key, the last message is an error and the typed text stays in the input.
        config.Current.OpenAiApiKey = "";
        await SendAsync(chat, "no key");
        Assert.Equal(("error", "no key"), (chat.Messages[^1].Role, chat.InputText));

        config.Current.ActiveProvider = AiProviderType.Ollama;
        config.Current.ApiBaseUrl = "";
        // Pointing Ollama at FreeAddress with no launchable ollama program gives the not-running
        // message.
        config.Current.OllamaUrl = $"http://{FreeAddress()}";
        await SendAsync(chat, "hi");
        Assert.StartsWith("Ollama is not running", chat.Last());

        // The stubs folder goes first on PATH, colon-separated, so ollama serve now starts and the
        // same send gets a reply.
        Environment.SetEnvironmentVariable("PATH", $"{Root}/stubs:{Environment.GetEnvironmentVariable("PATH")}");
        await SendAsync(chat, "hi");
        Assert.Equal("hi", chat.Last());
    }

    [AvaloniaFact]
    public async Task ActionsRunInOrderAndAFailedCutGoesBackToTheAi()
    {
        var (chat, _) = Create();
        string clip = NewClip(), cut = Path.ChangeExtension(clip, ".cut.mp4");
        await chat.OnFileLoadedAsync(clip);
        bool refreshed = false;
        chat.FileBrowserRefreshRequested += (_, _) => refreshed = true;
        // The stand-in echoes the failed action back each time.
        await SendAsync(chat, Action($$$"""
            {"type":"FfmpegExecute","ffmpegCommand":{"arguments":"-i \"{{{clip}}}\" -t 2 -c copy \"{{{cut}}}\"","description":"cut"}}
            """) + Action("""{"type":"FfmpegExecute","ffmpegCommand":{"arguments":"-i /no.mp4 o.mp4"}}""")
            + Action("""{"type":"IncludeCompanions","companionFileNames":["other.mp3","unknown.wav"]}""")
            + Action("{not json}") + Action("""{"type":"RefreshDirectory"}"""));
        // The first cut produced its file, and the RefreshDirectory action raised the refresh
        // event.
        Assert.True(refreshed && File.Exists(cut));
        // Messages[5] confirms that the successful cut ran before the failing one.
        Assert.Equal("Done: cut", chat.Messages[5].Content);
        Assert.Equal(2, chat.Messages.Count(m => m.Content.StartsWith("This action failed")));
        // The failing run reports ffmpeg's error text for /no.mp4 in an error message.
        Assert.Equal(("error", true), (chat.Messages[^3].Role, chat.Last(3).Contains("/no.mp4: No such file")));
        // unknown.wav is left out, so only other.mp3 is included; the unparsable block adds
        // nothing.
        Assert.Equal("1 file(s) included:\n  - other.mp3", chat.Last(2));
        Assert.EndsWith("1 companion file(s) found:\n  - clip.srt", chat.Last());
    }

    [AvaloniaFact]
    public async Task NavigationSeeksThePlayer()
    {
        var (chat, vlc) = Create();
        string clip = NewClip();
        vlc.Play(clip);
        await chat.OnFileLoadedAsync(clip);
        bool changed = false;
        chat.VlcStateChanged += (_, _) => changed = true;
        await SendAsync(chat, Action("""{"type":"VlcNavigate","vlcNavCommand":{"action":"seek","seconds":7}}"""));
        // Seeking takes effect asynchronously, so the position is polled up to 50 times at 100 ms,
        // five seconds in all; 7–9 s allows for playback after the seek.
        for (int i = 0; i < 50 && vlc.CurrentPosition.TotalSeconds < 7; i++) await Task.Delay(100);
        Assert.True(changed);
        Assert.InRange(vlc.CurrentPosition.TotalSeconds, 7, 9);
    }

    [AvaloniaFact]
    public async Task TranscriptionWritesAnSrtBesideTheVideo()
    {
        ConfigService config = Config();
        var (chat, _) = Create(config);
        string transcribe = Action("""{"type":"Transcribe","transcribeLanguage":"en"}"""), clip = NewClip();
        await SendAsync(chat, transcribe);
        // Without a loaded file, transcription stops before doing any work.
        Assert.Equal("No video is loaded.", chat.Last());

        await chat.OnFileLoadedAsync(clip);
        var phases = new HashSet<string>();
        // Records the first word of each progress label to show that all three phases were
        // reported.
        chat.PropertyChanged += (_, _) => phases.Add(chat.ProgressLabel.Split(' ')[0]);
        await SendAsync(chat, transcribe);
        string srt = Path.ChangeExtension(clip, ".en.srt");
        Assert.Equal($"Transcription saved: {srt}", chat.Last());
        Assert.Contains(" --> ", File.ReadAllText(srt));
        Assert.True(phases.IsSupersetOf(["Preparing", "Loading", "Transcribing"]));

        // A model path that does not exist is reported instead of attempting a transcription.
        config.Current.WhisperModelPath = "/no/ggml-base.bin";
        await SendAsync(chat, transcribe);
        Assert.StartsWith("No Whisper model", chat.Last());
    }

    [AvaloniaFact]
    public async Task SubtitleEditsWriteTheirResults()
    {
        var (chat, _) = Create();
        string clip = NewClip(), srt = Path.ChangeExtension(clip, ".srt");
        await chat.OnFileLoadedAsync(clip);
        string Edit(string operation, string fields = "") => Action($$$"""
            {"type":"SubtitleEdit","subtitleCommand":{"operation":"{{{operation}}}","inputPath":"{{{srt}}}"{{{fields}}}}}
            """);
        string Read(string suffix) => File.ReadAllText(Path.ChangeExtension(clip, suffix));
        // Six edits in one reply run in order on the clip's srt; change_fps names no rates, and
        // explode is unknown.
        await SendAsync(chat, Edit("shift", ",\"offsetMs\":1500") + Edit("change_fps") + Edit("convert", ",\"targetFormat\":\"ass\"")
            + Edit("merge", $",\"secondInputPath\":\"{srt}\"") + Edit("reencode", ",\"targetEncoding\":\"utf-16\"") + Edit("explode"));
        Assert.StartsWith("Subtitle written", chat.Last(6));
        // A +1500 ms shift moves the 1.000–2.500 s cue to 2.500–4.000.
        Assert.Contains("00:00:02,500 --> 00:00:04,000", Read(".shift.srt"));
        // The same cue scaled by about 1.0417: 1.000 becomes 1.041 and 2.500 becomes 2.604.
        Assert.Contains("00:00:01,041 --> 00:00:02,604", Read(".change_fps.srt"));
        // ASS output writes that cue's times with centiseconds and a dot.
        Assert.Contains("Dialogue: 0,0:00:01.00,0:00:02.50", Read(".convert.ass"));
        // Merging the file with itself pairs up the copies, so the 3 s cue becomes cue 4.
        Assert.Contains("4\n00:00:03,000 --> 00:00:04,000\nWorld", Read(".merge.srt"));
        // File.ReadAllText reads the UTF-16 result back by its byte-order mark, so the text
        // compares equal.
        Assert.Equal(File.ReadAllText(srt), Read(".reencode.srt"));
        // The unknown operation fails on its own after the five writes above.
        Assert.Equal("Subtitle edit failed: Unknown subtitle operation: explode", chat.Last());
    }
}
