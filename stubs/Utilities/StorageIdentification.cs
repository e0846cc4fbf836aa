// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): storage identification (Linux mount table).
using System.Text.RegularExpressions;

namespace FenleNex.Win.SharedDependencies.Utilities.Hardware.StorageIdentification;

public enum IdentificationOutcome
{
    NotApplicable, Unreachable, TransientError,
    Success,
    VolumeIdentity = Success,
    Resolved = Success,
}

public sealed record StorageIdentity(string? Identifier);

public sealed record StorageIdentityResult(
    IdentificationOutcome Outcome,
    StorageIdentity? Identity,
    string? Detail,
    IReadOnlyDictionary<string, string> Evidence);

public interface IStorageIdentificationService
{
    Task<StorageIdentityResult> IdentifyAsync(string path, CancellationToken cancellationToken = default);
}

/// <summary>
/// Identifies the volume behind a path from the mount that holds it (the longest mount point that contains the
/// path, read from /proc/self/mounts): "local-" and the filesystem UUID, else the device, else the mount point;
/// SMB shares give "smb:" and the share.
/// </summary>
public sealed class StorageIdentificationService : IStorageIdentificationService
{
    private const string MountTable = "/proc/self/mounts";

    public async Task<StorageIdentityResult> IdentifyAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsLinux() || !File.Exists(MountTable))
            return new(IdentificationOutcome.NotApplicable, null, "No mount table on this platform", new Dictionary<string, string>());

        var fullPath = Path.GetFullPath(path);
        var mount = (await File.ReadAllLinesAsync(MountTable, cancellationToken).ConfigureAwait(false))
            .Select(line => line.Split(' '))
            .Where(fields => fields.Length >= 3)
            .Select(fields => (Device: Unescape(fields[0]), MountPath: Unescape(fields[1]), Filesystem: fields[2]))
            .Where(entry => entry.MountPath == "/" || fullPath == entry.MountPath || fullPath.StartsWith(entry.MountPath + "/", StringComparison.Ordinal))
            .OrderByDescending(entry => entry.MountPath.Length)
            .FirstOrDefault();

        if (mount.MountPath is null)
            return new(IdentificationOutcome.NotApplicable, null, $"No mount holds {fullPath}", new Dictionary<string, string>());

        var evidence = new Dictionary<string, string>
        {
            ["mountPath"] = mount.MountPath,
            ["filesystem"] = mount.Filesystem,
            ["device"] = mount.Device,
        };

        if (mount.Filesystem is "cifs" or "smb3")
            return new(IdentificationOutcome.Success, new StorageIdentity($"smb:{mount.Device}"), null, evidence);

        var uuid = FindUuid(mount.Device);
        if (uuid != null) evidence["uuid"] = uuid;
        var identifier = uuid ?? (mount.Device.StartsWith("/dev/", StringComparison.Ordinal) ? mount.Device : mount.MountPath);
        return new(IdentificationOutcome.Success, new StorageIdentity($"local-{identifier}"), null, evidence);
    }

    /// <summary>The filesystem UUID whose /dev/disk/by-uuid link points at the device, if any.</summary>
    private static string? FindUuid(string device)
    {
        const string byUuid = "/dev/disk/by-uuid";
        if (!device.StartsWith("/dev/", StringComparison.Ordinal) || !Directory.Exists(byUuid)) return null;
        var target = new FileInfo(device).ResolveLinkTarget(true)?.FullName ?? device;
        return new DirectoryInfo(byUuid).EnumerateFileSystemInfos()
            .FirstOrDefault(link => link.ResolveLinkTarget(true)?.FullName == target)?.Name;
    }

    /// <summary>The mount table writes spaces, tabs, newlines and backslashes as octal escapes (\040 …).</summary>
    private static string Unescape(string field) =>
        Regex.Replace(field, @"\\([0-7]{3})", match => ((char)Convert.ToInt32(match.Groups[1].Value, 8)).ToString());
}
