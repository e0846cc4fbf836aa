/*
 * Wraps a root path that converts to and prints as that path.
 */
namespace Domain.Models;

public record StorageRoot(string Path)
{
    public override string ToString() => Path;
    public static implicit operator string(StorageRoot root) => root.Path;
}
