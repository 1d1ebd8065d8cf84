namespace IaVideoCutty.Services.Hardware;

public sealed record HardwareCapabilities(IReadOnlyList<string> HardwareEncoders);

public sealed class HardwareCapabilitiesHolder
{
    public HardwareCapabilities? Value { get; set; }
}
