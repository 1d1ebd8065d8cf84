using System.ComponentModel;
using System.Diagnostics;
using IaVideoCutty.Services.Interfaces;
using NLog;

namespace IaVideoCutty.Services;

public sealed class OllamaInstallService(IConfigService config, IOllamaManagementService manager) : IOllamaInstallService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public Task<bool> StartServiceAsync(CancellationToken ct)
    {
        var start = new ProcessStartInfo("ollama", "serve");
        start.Environment["OLLAMA_HOST"] = new Uri(config.Current.OllamaUrl).Authority;
        try
        {
            Process.Start(start)?.Dispose();
            return Task.FromResult(true);
        }
        catch (Win32Exception ex)
        {
            Logger.Warn(ex, "Could not start 'ollama serve'");
            return Task.FromResult(false);
        }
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
