/*
 * Path value using the current platform's directory separator, built from a raw string, a
 * NormalizedPath, or a storage root plus segments.
 */
using Domain.Interfaces.Models;
using System.IO;

namespace Domain.Models;

public record PlatformPath : IPathValueObject
{
    public string Value { get; }

    public PlatformPath(string path) =>
        Value = Normalize(path);

    public PlatformPath(NormalizedPath path) =>
        Value = Normalize(path.Value);

    public PlatformPath(StorageRoot root, params string[] paths) =>
        Value = Normalize(Path.Combine([root.Path, .. paths]));

    /// <summary>
    /// Only forward slashes change: on Windows a/b becomes a\b, elsewhere the path stays as given.
    /// </summary>
    private static string Normalize(string path) =>
        path.Replace('/', Path.DirectorySeparatorChar);

    public StorageRoot GetRoot() => new(Path.GetPathRoot(Value)!);

    public override string ToString() => Value;

    public static implicit operator string(PlatformPath platformPath) => platformPath.Value;
}
