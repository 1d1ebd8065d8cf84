/*
 * Forwards messages to an NLog logger, passing commands through a structured Command property.
 */
namespace IaVideoCutty.Services;

public sealed class LogService : ILogService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public void Info(string message) => Logger.Info(message);

    public void Command(string command) => Logger.Info("Command: {Command}", command);
}
