/*
 * String identifier for storage that converts implicitly to string.
 */
namespace Domain.Models;

public record StorageIdentifier(string Value)
{
    /// <summary>
    /// New is a property, so each read yields a fresh hyphenated GUID.
    /// </summary>
    public static StorageIdentifier New =>
        new(Guid.NewGuid().ToString("D"));

    public override string ToString() => Value;

    public static implicit operator string(StorageIdentifier storageIdentifier) => storageIdentifier.Value;
}
