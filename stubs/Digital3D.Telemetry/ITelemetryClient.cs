// Stand-in for the maker's telemetry package, which cannot be had: the interface that ChatViewModel calls.
namespace Digital3D.Telemetry;

public interface ITelemetryClient
{
    void Track(string type, string name, object? data);
}
