/*
 * Gives access to the settings object in use.
 */
namespace IaVideoCutty.Services.Interfaces;

public interface IConfigService
{
    AppConfig Current { get; }
}
