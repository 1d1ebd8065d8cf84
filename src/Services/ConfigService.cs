/*
 * Loads settings.json once, when the service is built. A missing file, or a file holding JSON
 * null, gives defaults. This class never writes changes back.
 */
namespace IaVideoCutty.Services;

public sealed class ConfigService : IConfigService
{
    private static readonly string SettingsPath = Path.Combine(AppConfig.Folder, "settings.json");

    public AppConfig Current { get; } = File.Exists(SettingsPath)
        ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(SettingsPath), JsonSerializerOptions.Web) ?? new()
        : new();
}
