/*
 * File to download, with expected SHA-256 hash, byte size and target path.
 */
namespace Domain.Models;

public sealed record RequiredDownloadFile(
    Uri Url,
    string ExpectedSha256,
    string TargetPath,
    long ExpectedSizeBytes);
