using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IaVideoCutty.Models;
using IaVideoCutty.Services;

namespace IaVideoCutty.Tests;

internal static class Harness
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string StandInUrl = StartStandIn();

    private static string FindRoot(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    public static string FreeAddress()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"127.0.0.1:{port}";
    }

    private static string StartStandIn()
    {
        string address = FreeAddress();
        Process.Start("python3", [Path.Combine(Root, "stubs", "llm-standin.py"), address]).Dispose();
        var config = new ConfigService();
        config.Current.OllamaUrl = $"http://{address}";
        new OllamaInstallService(config, new OllamaManagementService(config))
            .WaitForServiceReadyAsync(TimeSpan.FromSeconds(10), default).GetAwaiter().GetResult();
        return config.Current.OllamaUrl;
    }

    /// <summary>Settings as a user sets them to point a cloud provider at the stand-in.</summary>
    public static ConfigService Config()
    {
        var config = new ConfigService();
        config.Current.ActiveProvider = AiProviderType.OpenAi;
        config.Current.OpenAiApiKey = "test";
        config.Current.ApiBaseUrl = $"{StandInUrl}/v1";
        config.Current.WhisperModelPath = Path.Combine(Root, "tests", "data", "ggml-zero.bin");
        return config;
    }
}
