/*
 * Ollama counts as running when a GET to its base URL succeeds within three seconds. Other
 * failures give false, but the caller's own cancellation still throws.
 */
namespace IaVideoCutty.Services;

public sealed class OllamaManagementService(IConfigService config) : IOllamaManagementService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    public async Task<bool> IsRunningAsync(CancellationToken ct)
    {
        try { return (await Http.GetAsync(config.Current.OllamaUrl, ct)).IsSuccessStatusCode; }
        catch (Exception) when (!ct.IsCancellationRequested) { return false; }
    }
}
