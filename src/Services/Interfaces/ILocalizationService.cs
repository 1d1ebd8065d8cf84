/*
 * Looks up display strings by key and can format them with arguments.
 */
namespace IaVideoCutty.Services.Interfaces;

public interface ILocalizationService
{
    string this[string key] { get; }
    string Get(string key, params object[] args);
}
