/*
 * Record holding a storage identifier alongside a fixed version string.
 */
namespace Domain.Models;

public record EnabledFileData
{
    public StorageIdentifier StorageIdentifier { get; private set; }
    public string Version => _version;
    /// <summary>
    /// Set only here, so every instance, including copies, reports version "1".
    /// </summary>
    private readonly string _version = "1";

    public EnabledFileData(StorageIdentifier storageIdentifier)
    {
        StorageIdentifier = storageIdentifier;
    }
}
