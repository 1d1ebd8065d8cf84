/*
 * Shared setup for headless Avalonia tests: it starts a python3 script on a free loopback port
 * once, waits until it answers, then builds configs that point the app's OpenAI provider at it. It
 * also makes a temporary clip folder with ffmpeg, builds a ChatViewModel with VLC output muted,
 * and drives messages through it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using IaVideoCutty.Tests;
using IaVideoCutty.ViewModels;

[assembly: AvaloniaTestApplication(typeof(Harness))]

namespace IaVideoCutty.Tests;

public static class Harness
{
    /// <summary>
    /// Five levels up from the usual bin/config/framework output folder of this test project is the
    /// repository root.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    private static readonly string StandInUrl = StartStandIn();

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string FreeAddress()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // Port 0 makes the OS choose a free port; the socket is closed on return, so the script
        // can bind it.
        return socket.LocalEndPoint!.ToString()!;
    }

    private static string StartStandIn()
    {
        string address = FreeAddress();
        // Dispose only frees the Process handle; the script keeps running.
        Process.Start("python3", [Path.Combine(Root, "stubs", "llm-standin.py"), address]).Dispose();
        // Task.Run: the UI thread, which runs continuations, waits here.
        var config = new ConfigService();
        config.Current.OllamaUrl = $"http://{address}";
        Task.Run(() => new OllamaInstallService(config, new OllamaManagementService(config))
            .WaitForServiceReadyAsync(TimeSpan.FromSeconds(10), default)).Wait();
        return config.Current.OllamaUrl;
    }

    /// <summary>The clip, a subtitle of its name and an audio file of unknown origin.</summary>
    public static string NewClip()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Task.Run(() => new FfmpegService().RunAsync(
            $"-f lavfi -i testsrc=duration=10:size=160x120:rate=25 -f lavfi -i sine=duration=10 -c:v mpeg4 {dir}/clip.mp4")).Wait();
        // Two cues: Hello from 1.0 to 2.5 s and World from 3.0 to 4.0 s.
        File.WriteAllText(Path.Combine(dir, "clip.srt"), "1\n00:00:01,000 --> 00:00:02,500\nHello\n\n2\n00:00:03,000 --> 00:00:04,000\nWorld\n");
        // A zero-byte file.
        File.WriteAllText(Path.Combine(dir, "other.mp3"), "");
        return Path.Combine(dir, "clip.mp4");
    }

    public static ConfigService Config()
    {
        var config = new ConfigService();
        config.Current.ActiveProvider = AiProviderType.OpenAi;
        config.Current.OpenAiApiKey = "test";
        config.Current.ApiBaseUrl = $"{StandInUrl}/v1";
        config.Current.WhisperModelPath = Path.Combine(Root, "tests", "data", "ggml-zero.bin");
        return config;
    }

    public static (ChatViewModel Chat, VlcService Vlc) Create(ConfigService? config = null)
    {
        // Dummy outputs let playback run with no window or sound.
        var vlc = new VlcService("--vout=dummy", "--aout=dummy");
        return (App.CreateChatViewModel(config ?? Config(), vlc), vlc);
    }

    public static async Task SendAsync(ChatViewModel chat, string text)
    {
        chat.InputText = text;
        await chat.SendCommand.ExecuteAsync(null);
        // Runs queued UI jobs so the messages they post exist before assertions.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// back counts from the end: 1 is the newest message, 2 the one before.
    /// </summary>
    public static string Last(this ChatViewModel chat, int back = 1) => chat.Messages[^back].Content;

    /// <summary>
    /// Wraps JSON in a fenced json block, the form of an action in a model reply.
    /// </summary>
    public static string Action(string json) => $"```json\n{json}\n```\n";
}
