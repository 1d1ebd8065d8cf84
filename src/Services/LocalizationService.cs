/*
 * Serves English UI strings from Assets/Strings/en.json, loaded once. A missing key returns the
 * key itself, and Get fills placeholders through string.Format.
 */
namespace IaVideoCutty.Services;

public sealed class LocalizationService : ILocalizationService
{
    private readonly Dictionary<string, string> _strings = JsonSerializer.Deserialize<Dictionary<string, string>>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Strings", "en.json")))!;

    public string this[string key] => _strings.GetValueOrDefault(key, key);

    public string Get(string key, params object[] args) => string.Format(this[key], args);
}
