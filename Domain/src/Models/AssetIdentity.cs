namespace Domain.Models;

/// <summary>
/// Logical identity of an asset as seen by the filesystem (file name and size).
/// </summary>
public readonly record struct AssetIdentity(string FileName, long FileSize);
