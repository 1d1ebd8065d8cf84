// Stand-in for the maker's telemetry package, which cannot be had: its interface, and a client that writes
// each event to the log instead of sending it.

namespace Digital3D.Telemetry;

public interface ITelemetryClient
{
    void Track(string type, string name, object? data);
}

public sealed class LogTelemetryClient : ITelemetryClient
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public void Track(string type, string name, object? data) =>
        Logger.Info("Telemetry {Type} {Name} {@Data}", type, name, data);
}
