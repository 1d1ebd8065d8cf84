/*
 * Keeps one conversation with the configured chat model and turns its replies into actions.
 * StreamResponseAsync builds a fresh system prompt from the current file, player position, tracks,
 * pending companions, Whisper and encoder state, and sends it ahead of the whole history. It
 * yields text as it arrives and stores the full reply. ParseLastResponse reads that stored reply,
 * so it must run after the stream has been fully consumed. Every provider is reached through the
 * OpenAI-compatible chat client.
 */
using System.ClientModel;
using System.Runtime.CompilerServices;
using IaVideoCutty.Services.Hardware;
using OpenAI;
using OpenAI.Chat;

namespace IaVideoCutty.Services;

public sealed class AiService(IConfigService config) : IAiService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Holds only user and assistant turns; the system prompt is never stored, so each request
    /// describes the file state as it is at that moment.
    /// </summary>
    private readonly List<OpenAI.Chat.ChatMessage> _conversation = [];
    /// <summary>
    /// Text of the latest reply, set only when a stream runs to completion.
    /// </summary>
    private string _lastResponse = string.Empty;

    /// <summary>
    /// Leaves _lastResponse as it is, so ParseLastResponse still sees the previous reply.
    /// </summary>
    public void ClearConversation() => _conversation.Clear();

    public async IAsyncEnumerable<string> StreamResponseAsync(
        string userText, string? filePath, TimeSpan position, VideoMetadata? metadata,
        IReadOnlyList<string> audioTracks, IReadOnlyList<string> subtitleTracks,
        IReadOnlyList<string>? pendingCompanions, bool whisperAvailable, HardwareCapabilities? hardware,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Settings are read on every call, so a change of provider, key or model applies to the
        // next message.
        AppConfig c = config.Current;
        (string endpoint, string key, string model) = c.ActiveProvider switch
        {
            AiProviderType.OpenAi => ("https://api.openai.com/v1", c.OpenAiApiKey, "gpt-4o-mini"),
            AiProviderType.Anthropic => ("https://api.anthropic.com/v1", c.AnthropicApiKey, "claude-sonnet-4-5"),
            AiProviderType.Gemini => ("https://generativelanguage.googleapis.com/v1beta/openai", c.GeminiApiKey, "gemini-2.5-flash"),
            AiProviderType.Grok => ("https://api.x.ai/v1", c.GrokApiKey, "grok-3-mini"),
            _ => ($"{c.OllamaUrl.TrimEnd('/')}/v1", "ollama", "llama3.1")
        };
        // A non-empty Model or ApiBaseUrl replaces the provider default. Ollama gets a fixed
        // placeholder key and its configured URL with any trailing slash removed before /v1.
        var client = new ChatClient(c.Model is "" ? model : c.Model, new ApiKeyCredential(key),
            new OpenAIClientOptions { Endpoint = new Uri(c.ApiBaseUrl is "" ? endpoint : c.ApiBaseUrl) });
        // Triple-dollar raw string: the single braces in the JSON examples stay literal, and only
        // triple braces interpolate. The examples give each action shape that ParseLastResponse
        // accepts.
        string system = $$$"""
            You help cut and convert a video. To act, give each action as its own ```json block;
            they run in order. Use full paths; FFmpeg arguments leave out "ffmpeg".
            {"type":"FfmpegExecute","ffmpegCommand":{"arguments":"-i \"/v/a.mp4\" -ss 5 -t 10 -c copy \"/v/a_cut.mp4\"","description":"cut 5-15 s"}}
            {"type":"VlcNavigate","vlcNavCommand":{"action":"seek","seconds":42}} (or play, pause, audio_track or subtitle_track with trackId)
            {"type":"Transcribe","transcribeLanguage":"auto"}
            {"type":"SubtitleEdit","subtitleCommand":{"operation":"shift","inputPath":"/v/a.srt","offsetMs":1500}} (or change_fps: sourceFps, targetFps; convert: targetFormat; merge: secondInputPath; reencode: targetEncoding; outputPath is optional)
            {"type":"RefreshDirectory"}
            {"type":"IncludeCompanions","companionFileNames":["b.mp3"]}
            File: {{{filePath ?? "none"}}}, player at {{{position:hh\:mm\:ss}}}
            {{{metadata?.ToSummary()}}}
            Player tracks: audio {{{string.Join("; ", audioTracks)}}}; subtitles {{{string.Join("; ", subtitleTracks)}}}
            Ask the user before using: {{{string.Join(", ", pendingCompanions ?? [])}}}
            Whisper: {{{(whisperAvailable ? "yes" : "no model")}}}; hardware encoders: {{{string.Join(", ", hardware?.HardwareEncoders ?? [])}}}
            """;
        // The user turn is recorded before the request. The assistant turn is added only after a
        // complete stream, so a failed or cancelled stream leaves just the user turn in the
        // history.
        _conversation.Add(new UserChatMessage(userText));
        var reply = new StringBuilder();
        // The system message goes first, followed by the history, and the list is rebuilt for each
        // request.
        await foreach (StreamingChatCompletionUpdate update in client.CompleteChatStreamingAsync(
            [new SystemChatMessage(system), .. _conversation], cancellationToken: ct))
        {
            // An update may carry no content part or several; each is appended to the stored reply
            // and yielded as it arrives.
            foreach (ChatMessageContentPart part in update.ContentUpdate)
            {
                reply.Append(part.Text);
                yield return part.Text;
            }
        }
        _lastResponse = reply.ToString();
        _conversation.Add(new AssistantChatMessage(_lastResponse));
    }

    public IReadOnlyList<ExecutableAction> ParseLastResponse()
    {
        // Singleline lets the dot span newlines, and the lazy group stops at the first closing
        // fence, so several blocks in one reply match separately.
        MatchCollection blocks = Regex.Matches(_lastResponse, @"```json\s*(.*?)```", RegexOptions.Singleline);
        // A reply without any json block is plain conversation and becomes a single Chat action.
        if (blocks.Count == 0) return [new ExecutableAction(ActionType.Chat)];
        var actions = new List<ExecutableAction>();
        foreach (Match block in blocks)
        {
            // Web options read camelCase names without regard to case. A block that fails to parse
            // is logged and skipped, so three blocks with a bad middle one give two actions; if
            // all blocks fail, the list is empty.
            try { actions.Add(JsonSerializer.Deserialize<ExecutableAction>(block.Groups[1].Value, JsonSerializerOptions.Web)!); }
            catch (JsonException ex) { Logger.Warn(ex, "Skipping an action block that does not parse"); }
        }
        return actions;
    }
}
