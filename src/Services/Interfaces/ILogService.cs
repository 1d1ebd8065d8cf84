/*
 * Writes informational messages and executed commands to the log.
 */
namespace IaVideoCutty.Services.Interfaces;

public interface ILogService
{
    void Info(string message);
    void Command(string command);
}
