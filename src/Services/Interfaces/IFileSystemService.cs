/*
 * Lists the entries directly inside a given folder.
 */
namespace IaVideoCutty.Services.Interfaces;

public interface IFileSystemService
{
    IReadOnlyList<FileSystemNode> GetChildren(string directory);
}
