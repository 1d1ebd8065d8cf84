/*
 * One entry of a folder listing: display name, absolute path and directory flag.
 */
namespace IaVideoCutty.Models;

public sealed record FileSystemNode(string Name, string FullPath, bool IsDirectory);
