/*
 * Checks whether the configured Ollama server responds.
 */
namespace IaVideoCutty.Services.Interfaces;

public interface IOllamaManagementService
{
    Task<bool> IsRunningAsync(CancellationToken ct);
}
