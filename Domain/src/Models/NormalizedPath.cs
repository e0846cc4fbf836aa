/*
 * Path value kept with forward slashes only and no leading or trailing slash.
 */
using Domain.Interfaces.Models;

namespace Domain.Models;

public record NormalizedPath : IPathValueObject
{
    public string Value { get; }

    /// <summary>
    /// Example: \a\b\ becomes a/b, and every repeated edge slash is trimmed.
    /// </summary>
    public NormalizedPath(string path) =>
        Value = path
            .Replace('\\', '/')
            .TrimStart('/')
            .TrimEnd('/');

    public override string ToString() => Value.ToString();

    public static implicit operator string(NormalizedPath normalizedPath) => normalizedPath.Value.ToString();
}
