using Avalonia.Controls;
using IaVideoCutty.Services;
using IaVideoCutty.ViewModels;

namespace IaVideoCutty;

public sealed partial class MainWindow : Window
{
    private readonly ChatViewModel _chat;
    private readonly VlcService _vlc;
    private readonly IFileSystemService _fileSystem = new FileSystemService();
    private readonly string _folder;

    public MainWindow(ChatViewModel chat, VlcService vlc, string path)
    {
        InitializeComponent();
        DataContext = _chat = chat;
        _vlc = vlc;
        Video.MediaPlayer = vlc.Player;
        _folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path)!;
        ShowFiles();
        chat.FileBrowserRefreshRequested += (_, _) => ShowFiles();
        // The player draws into the window, so the video given at start loads once the window is open.
        if (File.Exists(path)) Opened += async (_, _) => await LoadAsync(path);
    }

    private void ShowFiles() => Files.ItemsSource = _fileSystem.GetChildren(_folder);

    private async void OnFilePicked(object? sender, SelectionChangedEventArgs e)
    {
        if (Files.SelectedItem is FileSystemNode { IsDirectory: false } node) await LoadAsync(node.FullPath);
    }

    private Task LoadAsync(string path)
    {
        _vlc.Play(path);
        return _chat.OnFileLoadedAsync(path);
    }
}
