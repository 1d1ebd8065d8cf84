/*
 * Builds the app's objects at startup. One VLC service is shared by the main window and the chat
 * view model, and settings come from the saved config. The first command-line argument, made
 * absolute, picks the file or folder to open; without one, the working directory is used.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Digital3D.Telemetry;
using IaVideoCutty.Services;
using IaVideoCutty.Services.Hardware;
using IaVideoCutty.ViewModels;

namespace IaVideoCutty;

public sealed partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vlc = new VlcService();
            desktop.MainWindow = new MainWindow(CreateChatViewModel(new ConfigService(), vlc), vlc,
                desktop.Args is [var path, ..] ? Path.GetFullPath(path) : Environment.CurrentDirectory);
        }
        base.OnFrameworkInitializationCompleted();
    }

    public static ChatViewModel CreateChatViewModel(IConfigService config, IVlcService vlc)
    {
        var ffmpeg = new FfmpegService();
        var hardware = new HardwareCapabilitiesHolder();
        // Encoder detection runs in the background and is never awaited, so the holder's Value
        // stays null until it finishes.
        _ = Task.Run(() => hardware.DetectAsync(ffmpeg));
        var ollama = new OllamaManagementService(config);
        return new ChatViewModel(new AiService(config), ffmpeg, vlc, new WhisperService(config, ffmpeg), new LogService(),
            config, new LocalizationService(), new FileSystemService(), new SubtitleService(ffmpeg), ollama,
            new OllamaInstallService(config, ollama), hardware, new LogTelemetryClient());
    }
}
