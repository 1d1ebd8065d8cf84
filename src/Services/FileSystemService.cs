/*
 * Lists a folder's direct files and subfolders, mixed together and sorted by name with the default
 * culture-aware string comparison.
 */
namespace IaVideoCutty.Services;

public sealed class FileSystemService : IFileSystemService
{
    public IReadOnlyList<FileSystemNode> GetChildren(string directory) =>
        new DirectoryInfo(directory).EnumerateFileSystemInfos().OrderBy(i => i.Name)
            .Select(i => new FileSystemNode(i.Name, i.FullName, i is DirectoryInfo)).ToList();
}
