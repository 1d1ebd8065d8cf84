using Avalonia;
using Avalonia.Headless;
using IaVideoCutty.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace IaVideoCutty.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
