/*
 * Launches the local Ollama server and waits until it answers.
 */
namespace IaVideoCutty.Services.Interfaces;

public interface IOllamaInstallService
{
    Task<bool> StartServiceAsync(CancellationToken ct);
    Task<bool> WaitForServiceReadyAsync(TimeSpan timeout, CancellationToken ct);
}
