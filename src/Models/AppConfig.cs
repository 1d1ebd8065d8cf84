/*
 * Settings read from settings.json: the active AI provider, one API key per hosted provider,
 * optional model and base-URL overrides, the Ollama address and the Whisper model file. An empty
 * Model or ApiBaseUrl means the provider default.
 */
using System.Text.Json.Serialization;

namespace IaVideoCutty.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AiProviderType { OpenAi, Anthropic, Gemini, Grok, Ollama }

public sealed class AppConfig
{
    /// <summary>
    /// Per-user application data folder, shared by the settings file, the log and the default model
    /// path.
    /// </summary>
    public static readonly string Folder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IaVideoCutty");

    public AiProviderType ActiveProvider { get; set; } = AiProviderType.Ollama;
    public string OpenAiApiKey { get; set; } = string.Empty;
    public string AnthropicApiKey { get; set; } = string.Empty;
    public string GeminiApiKey { get; set; } = string.Empty;
    public string GrokApiKey { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string OllamaUrl { get; set; } = "http://localhost:11434";
    public string WhisperModelPath { get; set; } = Path.Combine(Folder, "models", "ggml-base.bin");
}
