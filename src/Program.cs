/*
 * Sends NLog output to the console and to log.txt in the app data folder, then starts Avalonia
 * with the desktop lifetime.
 */
using Avalonia;

namespace IaVideoCutty;

internal static class Program
{
    public static void Main(string[] args)
    {
        LogManager.Setup().LoadConfiguration(b => b.ForLogger().WriteToConsole().WriteToFile(Path.Combine(AppConfig.Folder, "log.txt")));
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}
