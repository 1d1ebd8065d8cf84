/*
 * Starts ollama serve on the host and port of the configured Ollama URL. Readiness is then polled
 * every half second until the server answers or the timeout passes.
 */
using System.ComponentModel;

namespace IaVideoCutty.Services;

public sealed class OllamaInstallService(IConfigService config, IOllamaManagementService manager) : IOllamaInstallService
{
    public Task<bool> StartServiceAsync(CancellationToken ct)
    {
        var start = new ProcessStartInfo("ollama", "serve");
        start.Environment["OLLAMA_HOST"] = new Uri(config.Current.OllamaUrl).Authority;
        // Only the Process handle is released; the server keeps running. A Win32Exception means
        // the program could not be launched, for example when it is not on PATH.
        try { Process.Start(start)?.Dispose(); }
        catch (Win32Exception) { return Task.FromResult(false); }
        return Task.FromResult(true);
    }

    public async Task<bool> WaitForServiceReadyAsync(TimeSpan timeout, CancellationToken ct)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (!await manager.IsRunningAsync(ct))
        {
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(500, ct);
        }
        return true;
    }
}
