/*
 * Runs a chat in which the user's text goes to an AI service along with context about the loaded
 * video, and the actions parsed from each reply are carried out one after another.
 * OnFileLoadedAsync comes first: it resets the conversation, probes metadata once per path and
 * sorts sibling files into confirmed and pending companions. SendAsync and the action handlers
 * then read and change that shared state (_cachedMetadata, _cachedMetadataPath,
 * _pendingCompanionFiles). Each action goes through ExecuteActionAsync for telemetry and then
 * DispatchActionAsync, which routes it to FFmpeg, VLC, transcription, subtitle editing or the
 * companion lists. A failed FFmpeg run is sent back to the AI with its error, and the corrected
 * actions it returns run with a higher retry count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IaVideoCutty.Models;
using IaVideoCutty.Services.Interfaces;
using NLog;
using System.Threading;
using Digital3D.Telemetry;
using IaVideoCutty.Services.Hardware;

namespace IaVideoCutty.ViewModels;

public sealed partial class ChatViewModel : ViewModelBase
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly IAiService _aiService;
    private readonly IFfmpegService _ffmpegService;
    private readonly IVlcService _vlcService;
    private readonly IWhisperService _whisperService;
    private readonly ILogService _log;
    private readonly IConfigService _config;
    private readonly ILocalizationService _loc;
    private readonly IFileSystemService _fileSystem;
    private readonly ISubtitleService _subtitleService;
    private readonly IOllamaManagementService _ollamaManager;
    private readonly IOllamaInstallService _ollamaInstall;
    private readonly HardwareCapabilitiesHolder _hwHolder;
    private readonly ITelemetryClient? _telemetry;
    /// <summary>
    /// The metadata cache and its path go together. The path is set only after a probe succeeds, so
    /// a failed probe leaves both null and the next load of the same file probes again.
    /// </summary>
    private VideoMetadata? _cachedMetadata;
    private string? _cachedMetadataPath;
    /// <summary>
    /// Sibling files with a companion extension whose base name does not start with the video's
    /// base name. RefreshCompanionFiles replaces this list whole, and the IncludeCompanions action
    /// moves names out of it.
    /// </summary>
    private List<string> _pendingCompanionFiles = [];

    /// <summary>
    /// The set ignores case and is matched against Path.GetExtension, which keeps the leading dot,
    /// so "clip.SRT" gives ".SRT" and still matches ".srt".
    /// </summary>
    private static readonly HashSet<string> CompanionExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // Subtitles
        ".srt", ".ass", ".ssa", ".sub", ".vtt", ".idx", ".sup", ".smi", ".lrc", ".mks",
        // Audio (companion tracks that can mux into video)
        ".mp3", ".aac", ".ac3", ".dts", ".flac", ".wav", ".ogg", ".oga", ".m4a", ".wma",
        ".opus", ".mka", ".aiff", ".aif", ".eac3", ".mp2",
        // Images (cover art, thumbnails)
        ".jpg", ".jpeg", ".png", ".bmp", ".tiff", ".tif", ".webp"
    };

    /// <summary>
    /// Most messages arrive through AddMessageUiSafe. The streaming assistant message in SendAsync
    /// is added directly, so the posted updates can change its Content in place.
    /// </summary>
    public ObservableCollection<ChatMessage> Messages { get; } = [];

    [ObservableProperty] private string _inputText = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _currentFilePath;
    /// <summary>
    /// Holds a fraction from 0 to 1 that is shown with the P0 format (0.42 shows as "42 %"). FFmpeg
    /// runs and transcription both use it, and each resets it to 0 when it ends.
    /// </summary>
    [ObservableProperty] private double _ffmpegProgress;
    [ObservableProperty] private string _progressLabel = string.Empty;

    public ChatViewModel(
        IAiService aiService,
        IFfmpegService ffmpegService,
        IVlcService vlcService,
        IWhisperService whisperService,
        ILogService logService,
        IConfigService configService,
        ILocalizationService loc,
        IFileSystemService fileSystem,
        ISubtitleService subtitleService,
        IOllamaManagementService ollamaManager,
        IOllamaInstallService ollamaInstall,
        HardwareCapabilitiesHolder hwHolder,
        ITelemetryClient? telemetry = null)
    {
        _aiService = aiService;
        _ffmpegService = ffmpegService;
        _vlcService = vlcService;
        _whisperService = whisperService;
        _log = logService;
        _config = configService;
        _loc = loc;
        _fileSystem = fileSystem;
        _subtitleService = subtitleService;
        _ollamaManager = ollamaManager;
        _ollamaInstall = ollamaInstall;
        _hwHolder = hwHolder;
        _telemetry = telemetry;
    }

    /// <summary>
    /// The telemetry client is optional. Any exception it throws is swallowed, so tracking can
    /// never interrupt an action.
    /// </summary>
    private void TryTrack(string type, string name, object? data = null)
    {
        try { _telemetry?.Track(type, name, data); }
        catch { /* telemetry must never affect the user */ }
    }

    /// <summary>
    /// Stream-copy FFmpeg commands count as "video_cut" and everything else as "video_export". For
    /// example, "-ss 10 -to 20 -c copy out.mp4" is a cut and "-vf scale=1280:-2 out.mp4" is an
    /// export. Null arguments count as empty, which means export. Types with no feature return
    /// null, so ExecuteActionAsync tracks nothing for them.
    /// </summary>
    private static string? FeatureForAction(ExecutableAction action) => action.Type switch
    {
        ActionType.FfmpegExecute => (action.FfmpegCommand?.Arguments ?? string.Empty) is var a
            && !a.Contains("-c copy") && !a.Contains("-c:v copy") && !a.Contains("-c:a copy")
                ? "video_export" : "video_cut",
        ActionType.Transcribe => "transcription",
        ActionType.SubtitleEdit => "subtitle_edit",
        _ => null
    };

    /// <summary>
    /// Both pattern lists also match subclasses. TaskCanceledException counts as "network",
    /// ArgumentNullException as "validation", and any other OperationCanceledException as
    /// "unknown".
    /// </summary>
    private static string ClassifyError(Exception ex) => ex switch
    {
        System.Net.Http.HttpRequestException or TaskCanceledException => "network",
        ArgumentException or InvalidOperationException => "validation",
        _ => "unknown"
    };

    /// <summary>Marshals a new message onto the UI thread. Safe to call from background threads.</summary>
    private void AddMessageUiSafe(ChatMessage message)
    {
        // On the UI thread the message is added at once. Otherwise it is queued with Post and
        // appears only when the dispatcher runs it.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            Messages.Add(message);
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Messages.Add(message));
    }

    /// <summary>
    /// Raised after an action writes files, so the host can refresh its file list. VlcStateChanged
    /// follows each VLC navigation command.
    /// </summary>
    public event EventHandler? FileBrowserRefreshRequested;
    public event EventHandler? VlcStateChanged;

    public async Task OnFileLoadedAsync(string filePath)
    {
        CurrentFilePath = filePath;
        // The AI conversation is cleared on every load, even a reload of the same path, and before
        // the FFmpeg check.
        _aiService.ClearConversation();

        // Without FFmpeg nothing is probed and no message is posted, so the cached metadata and
        // companion lists stay as they were.
        if (!_ffmpegService.IsAvailable) return;

        try
        {
            // If this path was already probed successfully, the probe, the companion scan and all
            // messages are skipped.
            if (_cachedMetadataPath != filePath)
            {
                AddMessageUiSafe(new ChatMessage
                {
                    Role = "system",
                    Content = _loc["Chat.AnalyzingVideo"]
                });

                // Both fields are cleared before the await. If the probe throws, the cache stays
                // empty and no later step uses metadata from another file.
                _cachedMetadata = null;
                _cachedMetadataPath = null;
                _cachedMetadata = await _ffmpegService.ProbeMetadataAsync(filePath);
                _cachedMetadataPath = filePath;

                // Enumerate sibling files in the same directory for companion discovery
                RefreshCompanionFiles();

                AddMessageUiSafe(new ChatMessage
                {
                    Role = "system",
                    Content = _cachedMetadata.ToSummary()
                });

                // Only pending companions are listed here, so the user can ask for them to be
                // included.
                if (_pendingCompanionFiles.Count > 0)
                {
                    var fileList = string.Join("\n", _pendingCompanionFiles.Select(f => $"  • {f}"));
                    AddMessageUiSafe(new ChatMessage
                    {
                        Role = "system",
                        Content = _loc.Get("Chat.PendingCompanions", fileList)
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Covers failures from both the probe and the companion scan.
            Logger.Error(ex, "Failed to probe metadata for {FilePath}", filePath);
            AddMessageUiSafe(new ChatMessage
            {
                Role = "error",
                Content = _loc.Get("Chat.ProbeFailed", ex.Message)
            });
        }
    }

    /// <summary>
    /// The toolkit generates a Send command and a matching cancel command, and the token passed in
    /// here is cancelled by that cancel command.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task SendAsync(CancellationToken ct)
    {
        // Blank input, or a request already in flight, is ignored silently.
        if (string.IsNullOrWhiteSpace(InputText) || IsBusy) return;

        var config = _config.Current;
        // Cloud providers count as configured only when their API key is non-empty. Ollama needs
        // no key, and an unknown provider is never configured.
        bool configured = config.ActiveProvider switch
        {
            AiProviderType.OpenAi => !string.IsNullOrEmpty(config.OpenAiApiKey),
            AiProviderType.Anthropic => !string.IsNullOrEmpty(config.AnthropicApiKey),
            AiProviderType.Gemini => !string.IsNullOrEmpty(config.GeminiApiKey),
            AiProviderType.Grok => !string.IsNullOrEmpty(config.GrokApiKey),
            AiProviderType.Ollama => true,
            _ => false
        };
        if (!configured)
        {
            AddMessageUiSafe(new ChatMessage
            {
                Role = "error",
                Content = _loc.Get("Chat.NoApiKey", config.ActiveProvider)
            });
            return;
        }

        // Auto-start Ollama if it's the active provider and not running
        if (config.ActiveProvider == AiProviderType.Ollama)
        {
            // If Ollama is not running, it is started and, if the start reports success, given up
            // to 15 seconds to become ready. Running is then checked again whatever the start
            // returned.
            if (!await _ollamaManager.IsRunningAsync(ct))
            {
                _log.Info(_loc["Ollama.Starting"]);
                if (await _ollamaInstall.StartServiceAsync(ct))
                    await _ollamaInstall.WaitForServiceReadyAsync(TimeSpan.FromSeconds(15), ct);
                if (!await _ollamaManager.IsRunningAsync(ct))
                {
                    AddMessageUiSafe(new ChatMessage { Role = "error", Content = _loc["Ollama.NotRunning"] });
                    // This and the earlier early returns happen before InputText is cleared and
                    // before IsBusy is set, so the user's text stays in the box.
                    return;
                }
            }
        }

        // The text is captured before the box is cleared, because the request and the error log
        // below both need it.
        string userText = InputText;
        InputText = string.Empty;
        IsBusy = true;

        AddMessageUiSafe(new ChatMessage { Role = "user", Content = userText });

        try
        {
            // The playback position is read once, so the AI sees where playback was when the user
            // sent the request.
            TimeSpan vlcPos = _vlcService.CurrentPosition;

            // Stream the AI response token-by-token for immediate UX
            var responseBuilder = new StringBuilder();
            var aiMessage = new ChatMessage { Role = "assistant", Content = "" };
            Messages.Add(aiMessage);

            var audioTracks = _vlcService.GetAudioTracks();
            var subTracks = _vlcService.GetSubtitleTracks();
            // An empty pending-companion list is passed as null, not as an empty list.
            await foreach (string chunk in _aiService.StreamResponseAsync(
                userText, CurrentFilePath, vlcPos, _cachedMetadata, audioTracks, subTracks,
                _pendingCompanionFiles.Count > 0 ? _pendingCompanionFiles : null,
                _whisperService.IsModelDownloaded(), _hwHolder.Value, ct))
            {
                responseBuilder.Append(chunk);
                // Update on UI thread
                string accumulated = responseBuilder.ToString();
                // Each post carries a snapshot of the whole text so far. For chunks "Cut", " at",
                // " 10s" the posts set "Cut", "Cut at" and "Cut at 10s", so the last one to run
                // shows the full reply.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    aiMessage.Content = accumulated);
            }

            // Actions are parsed only after the stream ends, from the complete reply the AI
            // service holds.
            IReadOnlyList<ExecutableAction> actions = _aiService.ParseLastResponse();

            // Execute the batch sequentially. One failure does not halt the rest —
            // each action runs independently and reports its own result.
            if (actions.Count > 1)
                Logger.Info("Executing batch of {Count} actions from single AI response", actions.Count);

            foreach (ExecutableAction action in actions)
            {
                // Cancellation is checked between actions, so a cancel while one action runs stops
                // the batch at the next check.
                ct.ThrowIfCancellationRequested();
                try
                {
                    await ExecuteActionAsync(action, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation is rethrown so the outer handler posts "stopped" and skips the
                    // remaining actions. Any other failure is logged and reported, and the next
                    // action still runs.
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Action {Type} failed; continuing with next action in queue", action.Type);
                    AddMessageUiSafe(new ChatMessage { Role = "error", Content = ex.Message });
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter catches only cancellations caused by this token. Any other
            // OperationCanceledException goes to the general handler below.
            AddMessageUiSafe(new ChatMessage { Role = "system", Content = _loc["Chat.Stopped"] });
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "SendAsync failed (input length: {Length})", userText.Length);
            AddMessageUiSafe(new ChatMessage { Role = "error", Content = ex.Message });
        }
        finally
        {
            // IsBusy is reset on success, on cancel and on error, so the next send is allowed.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Emits started, completed and failed telemetry around one action and times it only when it
    /// has a feature. retryCount is passed through for FFmpeg. Transcription and subtitle edits
    /// report their own errors in chat, so those errors do not reach this catch.
    /// </summary>
    private async Task ExecuteActionAsync(ExecutableAction action, CancellationToken ct, int retryCount = 0)
    {
        string? feature = FeatureForAction(action);
        if (feature != null)
            TryTrack("feature_use", "feature_started", new { feature });
        var sw = feature != null ? System.Diagnostics.Stopwatch.StartNew() : null;

        try
        {
            await DispatchActionAsync(action, ct, retryCount);
            if (feature != null && sw != null)
                TryTrack("feature_use", "feature_completed", new { feature, durationMs = sw.ElapsedMilliseconds });
        }
        catch (Exception ex)
        {
            if (feature != null)
                TryTrack("feature_use", "feature_failed", new { feature, errorClass = ClassifyError(ex) });
            // The exception is rethrown so the caller decides whether the chain goes on:
            // SendAsync's per-action handler, or the retry path that called this.
            throw;
        }
    }

    private async Task DispatchActionAsync(ExecutableAction action, CancellationToken ct, int retryCount)
    {
        // An action whose payload is null does nothing. Chat and any unlisted type also do
        // nothing.
        switch (action.Type)
        {
            case ActionType.FfmpegExecute:
                if (action.FfmpegCommand != null)
                    await ExecuteFfmpegWithRetryAsync(action.FfmpegCommand, ct, retryCount);
                break;

            case ActionType.VlcNavigate:
                if (action.VlcNavCommand != null)
                {
                    _vlcService.ExecuteNavCommand(action.VlcNavCommand);
                    _log.Command($"VLC: {action.VlcNavCommand.Action}");
                    VlcStateChanged?.Invoke(this, EventArgs.Empty);
                }
                break;

            case ActionType.Transcribe:
                await TranscribeAsync(action.TranscribeLanguage ?? "auto", ct);
                break;

            case ActionType.SubtitleEdit:
                if (action.SubtitleCommand != null)
                    await ExecuteSubtitleEditAsync(action.SubtitleCommand, ct);
                break;

            case ActionType.RefreshDirectory:
                // Re-scan companion files without re-probing video metadata
                RefreshCompanionFiles();
                // If there is no metadata or no file, the refresh above returns early, and the
                // count then comes from the existing cache or is 0.
                int fileCount = _cachedMetadata?.CompanionFiles.Count ?? 0;
                string fileList = fileCount > 0
                    ? string.Join("\n", _cachedMetadata!.CompanionFiles.Select(f => "  - " + f))
                    : "  (none)";
                AddMessageUiSafe(new ChatMessage
                {
                    Role = "system",
                    Content = $"Directory refreshed. {fileCount} companion file(s) found:\n{fileList}"
                });
                break;

            case ActionType.IncludeCompanions:
                // Move files from pending (user-declined) back to confirmed companions so the
                // AI includes them in the next FFmpeg command's input stream.
                if (action.CompanionFileNames is { Count: > 0 })
                {
                    var included = new List<string>();
                    foreach (string name in action.CompanionFileNames)
                    {
                        // Remove returns false for names that are not pending, so unknown or
                        // repeated names are skipped, and nothing moves while metadata is missing.
                        // An included name stays confirmed only until the next
                        // RefreshCompanionFiles, which rebuilds both lists from the directory by
                        // base name.
                        if (_pendingCompanionFiles.Remove(name) && _cachedMetadata is not null)
                        {
                            // The companion list is copied, extended and assigned back rather than
                            // changed in place.
                            var list = _cachedMetadata.CompanionFiles.ToList();
                            list.Add(name);
                            _cachedMetadata.CompanionFiles = list;
                            included.Add(name);
                        }
                    }
                    if (included.Count > 0)
                    {
                        var includedList = string.Join("\n", included.Select(f => "  - " + f));
                        AddMessageUiSafe(new ChatMessage
                        {
                            Role = "system",
                            Content = _loc.Get("Chat.CompanionsIncluded", included.Count, includedList)
                        });
                    }
                }
                break;

            case ActionType.Chat:
                // Pure chat response — no execution needed
                break;
        }
    }

    /// <summary>
    /// A first run has retryCount 0. If it fails, the corrected actions run at 1, and if those fail
    /// they run at 2. At 2 the filter no longer matches, so one chain makes at most three FFmpeg
    /// attempts before the error reaches SendAsync.
    /// </summary>
    private const int MaxFfmpegRetries = 2;

    private async Task ExecuteFfmpegWithRetryAsync(FfmpegCommand command, CancellationToken ct, int retryCount)
    {
        _log.Command($"FFmpeg: {command.Arguments}");
        // Reports are posted, so the last may land after the run has ended.
        bool running = true;
        try
        {
            await _ffmpegService.RunAsync(command.Arguments, new Progress<double>(f =>
            {
                if (!running) return;
                FfmpegProgress = f;
                ProgressLabel = $"{command.Description} {f:P0}";
            }), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && retryCount < MaxFfmpegRetries)
        {
            // The filter lets cancellation, and failures once retries are used up, propagate
            // unchanged. The finally block resets progress in every case.
            Logger.Warn(ex, "FFmpeg failed, retry {Retry}", retryCount + 1);
            // Sent with the failed action, the AI can answer a corrected one.
            string json = JsonSerializer.Serialize(new ExecutableAction(ActionType.FfmpegExecute, command), JsonSerializerOptions.Web);
            var reply = new ChatMessage { Role = "assistant" };
            // An empty assistant message is shown at once and filled as the correction streams in.
            AddMessageUiSafe(reply);
            await foreach (string chunk in _aiService.StreamResponseAsync(
                $"This action failed:\n```json\n{json}\n```\nFFmpeg said:\n{ex.Message}\nAnswer with a corrected action.",
                CurrentFilePath, _vlcService.CurrentPosition, _cachedMetadata, _vlcService.GetAudioTracks(),
                _vlcService.GetSubtitleTracks(), _pendingCompanionFiles.Count > 0 ? _pendingCompanionFiles : null,
                _whisperService.IsModelDownloaded(), _hwHolder.Value, ct))
                reply.Content += chunk;
            // Every corrected action goes back through ExecuteActionAsync at retryCount + 1, so it
            // gets its own telemetry and may retry again. Its exceptions propagate to SendAsync.
            foreach (ExecutableAction action in _aiService.ParseLastResponse())
                await ExecuteActionAsync(action, ct, retryCount + 1);
            // Returning skips the "done" message and the refresh below, which only a successful
            // run reaches.
            return;
        }
        finally
        {
            running = false;
            FfmpegProgress = 0;
            ProgressLabel = string.Empty;
        }

        // A null description becomes empty text in the completion message.
        AddMessageUiSafe(new ChatMessage { Role = "system", Content = _loc.Get("Chat.FfmpegDone", command.Description ?? "") });
        RefreshCompanionFiles();
        FileBrowserRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    private async Task TranscribeAsync(string language, CancellationToken ct)
    {
        // Both preconditions are reported in chat instead of thrown, so a batch in SendAsync goes
        // on to its next action.
        if (string.IsNullOrEmpty(CurrentFilePath))
        {
            AddMessageUiSafe(new ChatMessage
            {
                Role = "error",
                Content = _loc["Chat.NoFileLoaded"]
            });
            return;
        }

        if (!_whisperService.IsModelDownloaded())
        {
            AddMessageUiSafe(new ChatMessage
            {
                Role = "error",
                Content = _loc["Chat.WhisperNotFound"]
            });
            return;
        }

        try
        {
            var progress = new Progress<ProgressUpdate>(u =>
            {
                FfmpegProgress = u.Fraction;
                // The three known phase labels from the Whisper service are shown localized. Any
                // other label is shown unchanged.
                string phase = u.Label switch
                {
                    "Preprocessing audio" => _loc["Chat.Progress.Preprocessing"],
                    "Loading model" => _loc["Chat.Progress.LoadingModel"],
                    "Transcribing" => _loc["Chat.Progress.Transcribing"],
                    _ => u.Label
                };
                ProgressLabel = $"{phase} {u.Fraction:P0}";
            });

            // Passing a null model leaves the choice of model to the Whisper service.
            string transcriptPath = await _whisperService.TranscribeAsync(
                CurrentFilePath,
                language,
                model: null,
                progress,
                ct);

            FfmpegProgress = 0;
            ProgressLabel = string.Empty;

            AddMessageUiSafe(new ChatMessage
            {
                Role = "system",
                Content = _loc.Get("Chat.TranscriptionSaved", transcriptPath)
            });

            RefreshCompanionFiles();
            FileBrowserRefreshRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // This also catches cancellation, so a cancelled transcription is reported as failed.
            // SendAsync's loop still stops at its next cancellation check.
            Logger.Error(ex, "Transcription failed for {FilePath}", CurrentFilePath);
            FfmpegProgress = 0;
            ProgressLabel = string.Empty;
            AddMessageUiSafe(new ChatMessage
            {
                Role = "error",
                Content = _loc.Get("Chat.TranscriptionFailed", ex.Message)
            });
        }
    }

    private async Task ExecuteSubtitleEditAsync(SubtitleCommand cmd, CancellationToken ct)
    {
        try
        {
            _log.Command($"Subtitle: {cmd.Operation} on {Path.GetFileName(cmd.InputPath)}");

            // Missing parameters fall back to fixed defaults: a 0 ms shift, 25 to 24 fps, SRT
            // format, an empty second input and UTF-8. An unknown operation throws and is reported
            // by the handler below.
            string result = cmd.Operation switch
            {
                "shift" => await _subtitleService.ShiftTimingAsync(
                    cmd.InputPath, cmd.OffsetMs ?? 0, cmd.OutputPath, ct),
                "change_fps" => await _subtitleService.ChangeFpsAsync(
                    cmd.InputPath, cmd.SourceFps ?? 25, cmd.TargetFps ?? 24, cmd.OutputPath, ct),
                "convert" => await _subtitleService.ConvertFormatAsync(
                    cmd.InputPath, cmd.TargetFormat ?? "srt", cmd.OutputPath, ct),
                "merge" => await _subtitleService.MergeAsync(
                    cmd.InputPath, cmd.SecondInputPath ?? "", cmd.OutputPath, ct),
                "reencode" => await _subtitleService.ReencodeAsync(
                    cmd.InputPath, cmd.TargetEncoding ?? "utf-8", cmd.OutputPath, ct),
                _ => throw new InvalidOperationException($"Unknown subtitle operation: {cmd.Operation}")
            };

            AddMessageUiSafe(new ChatMessage
            {
                Role = "system",
                Content = _loc.Get("Chat.SubtitleDone", result)
            });

            RefreshCompanionFiles();
            FileBrowserRefreshRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Subtitle edit failed: {Operation} on {Input}", cmd.Operation, cmd.InputPath);
            AddMessageUiSafe(new ChatMessage
            {
                Role = "error",
                Content = _loc.Get("Chat.SubtitleFailed", ex.Message)
            });
        }
    }

    private void RefreshCompanionFiles()
    {
        // With no metadata, no file or a path that has no directory part, both companion lists are
        // left as they were.
        if (_cachedMetadata is null || CurrentFilePath is null) return;
        string? dir = Path.GetDirectoryName(CurrentFilePath);
        if (dir is null) return;

        string videoBaseName = Path.GetFileNameWithoutExtension(CurrentFilePath);

        // Enumerate all potential companion files in the directory
        var allCompanions = _fileSystem.GetChildren(dir)
            .Where(n => !n.IsDirectory && n.FullPath != CurrentFilePath)
            .Where(n => IsCompanionExtension(Path.GetExtension(n.Name)))
            .Select(n => n.Name)
            .ToList();

        // Determine which companions share the video's base name (likely belong to it);
        // the rest are discovered but pending user approval (unknown origin)
        var confirmed = allCompanions
            .Where(f => Path.GetFileNameWithoutExtension(f)
                .StartsWith(videoBaseName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Except works as a set, so any duplicate names in the pending list are collapsed to one.
        _pendingCompanionFiles = allCompanions.Except(confirmed).ToList();
        _cachedMetadata.CompanionFiles = confirmed;
    }

    /// <summary>
    /// The extension must include its leading dot, as Path.GetExtension returns it.
    /// </summary>
    private static bool IsCompanionExtension(string extension) =>
        CompanionExtensions.Contains(extension);
}
