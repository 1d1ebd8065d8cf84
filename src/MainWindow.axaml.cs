/*
 * Lists the files of one folder, fixed at construction, and plays a picked file in the shared VLC
 * player while telling the chat view model it was loaded. When the start path is a file, its
 * folder is listed and the file itself plays once the window opens. The chat view model can ask
 * for the list to be read again.
 */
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
        // Any path that is not an existing directory counts as a file, and its parent folder is
        // listed.
        _folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path)!;
        ShowFiles();
        chat.FileBrowserRefreshRequested += (_, _) => ShowFiles();
        // The video view has its native window only once this window is open.
        Opened += async (_, _) =>
        {
            Video.MediaPlayer = vlc.Player;
            if (File.Exists(path)) await LoadAsync(path);
        };
    }

    private void ShowFiles() => Files.ItemsSource = _fileSystem.GetChildren(_folder);

    private async void OnFilePicked(object? sender, SelectionChangedEventArgs e)
    {
        // A refresh selects the loaded file again.
        if (Files.SelectedItem is FileSystemNode { IsDirectory: false } node && node.FullPath != _chat.CurrentFilePath)
            await LoadAsync(node.FullPath);
    }

    private Task LoadAsync(string path)
    {
        // Playback starts before the view model is told, so the player already holds the new media
        // when the chat reacts.
        _vlc.Play(path);
        return _chat.OnFileLoadedAsync(path);
    }
}
