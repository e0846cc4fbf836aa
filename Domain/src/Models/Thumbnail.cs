/*
 * Wraps a thumbnail path that converts to and prints as that path.
 */
namespace Domain.Models;

public record Thumbnail(string Path)
{
    public override string ToString() => Path;
    public static implicit operator string(Thumbnail path) => path.Path;
}
