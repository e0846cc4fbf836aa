/*
 * Builds a property dictionary describing how the storage behind a newly added location was
 * identified, and sends it as the "new_location_added" metric through IPostHogService.
 * GetStorageType first classifies the storage by the prefix of the identity identifier, then falls
 * back to evidence entries. The two helper methods search the evidence keys for it.
 */
using BusinessLogic.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Hardware.StorageIdentification;

namespace BusinessLogic.Extensions;

public static class PostHogServiceExtensions
{
    public static void SendNewLocationMetric(
        this IPostHogService postHogService,
        StorageIdentityResult storageIdentityResult,
        bool enabledFileWritten,
        Exception? enabledFileWriteException)
    {
        // The outcome is sent as its enum name, and enabled_file_written is present in every
        // event.
        var properties = new Dictionary<string, object?>
        {
            ["storage_identification_outcome"] = storageIdentityResult.Outcome.ToString(),
            ["enabled_file_written"] = enabledFileWritten,
        };

        // storage_type is left out entirely when the classification returns null.
        if (GetStorageType(storageIdentityResult) is { } storageType) {
            properties["storage_type"] = storageType;
        }

        if (!string.IsNullOrWhiteSpace(storageIdentityResult.Detail)) {
            properties["storage_identification_detail"] = storageIdentityResult.Detail;
        }

        // Evidence is copied into a new dictionary only for Resolved or TransientError outcomes.
        // Any other outcome sends no evidence.
        if (storageIdentityResult.Outcome is IdentificationOutcome.Resolved or IdentificationOutcome.TransientError) {
            properties["storage_identification_evidence"] = storageIdentityResult.Evidence.ToDictionary(
                static item => item.Key,
                static item => item.Value);
        }

        if (enabledFileWriteException is not null) {
            // Only the exception type name and message are sent, not the stack trace.
            properties["enabled_file_write_exception_type"] = enabledFileWriteException.GetType().Name;
            properties["enabled_file_write_exception_message"] = enabledFileWriteException.Message;
        }

        postHogService.SendLocationMetric("new_location_added", properties);
    }

    private static string? GetStorageType(StorageIdentityResult storageIdentityResult)
    {
        // The order of checks decides the result. An identifier prefix wins over any evidence, so
        // "smb:..." returns "smb" even if the evidence says generation "3".
        var identifier = storageIdentityResult.Identity?.Identifier;

        if (!string.IsNullOrWhiteSpace(identifier)) {
            if (identifier.StartsWith("smb:", StringComparison.OrdinalIgnoreCase)) {
                return "smb";
            }

            if (identifier.StartsWith("lucidlink-classic:", StringComparison.OrdinalIgnoreCase)) {
                return "lucid classic";
            }

            if (identifier.StartsWith("lucidlink3:", StringComparison.OrdinalIgnoreCase)) {
                return "lucid 3";
            }

            if (identifier.StartsWith("local-", StringComparison.OrdinalIgnoreCase) ||
                identifier.StartsWith("win-vol:", StringComparison.OrdinalIgnoreCase) ||
                identifier.StartsWith("mac-vol:", StringComparison.OrdinalIgnoreCase)) {
                return "local";
            }
        }

        // Only the generation values "classic" and "3" map to a LucidLink type. Any other value
        // falls through to the key-based checks below.
        if (TryGetEvidenceValue(storageIdentityResult.Evidence, "generation", out var generation)) {
            if (generation.Equals("classic", StringComparison.OrdinalIgnoreCase)) {
                return "lucid classic";
            }

            if (generation.Equals("3", StringComparison.OrdinalIgnoreCase)) {
                return "lucid 3";
            }
        }

        // SMB is tested before local, so evidence containing both "server" and "mountPath"
        // classifies as "smb".
        if (HasProviderEvidence(storageIdentityResult.Evidence, "SmbShareProvider") ||
            storageIdentityResult.Evidence.ContainsKey("server") ||
            storageIdentityResult.Evidence.ContainsKey("share") ||
            storageIdentityResult.Evidence.ContainsKey("unc")) {
            return "smb";
        }

        if (HasProviderEvidence(storageIdentityResult.Evidence, "LocalVolumeProvider") ||
            storageIdentityResult.Evidence.ContainsKey("mountPath") ||
            storageIdentityResult.Evidence.ContainsKey("volumeSerial") ||
            storageIdentityResult.Evidence.ContainsKey("filesystem")) {
            return "local";
        }

        return null;
    }

    /// <summary>
    /// A provider counts as present when some key starts with "provider.{name}." and its value is
    /// anything other than "False", compared case-insensitively.
    /// </summary>
    private static bool HasProviderEvidence(
        IReadOnlyDictionary<string, string> evidence,
        string providerName) =>
        evidence.Any(item =>
            item.Key.StartsWith($"provider.{providerName}.", StringComparison.Ordinal) &&
            !item.Value.Equals("False", StringComparison.OrdinalIgnoreCase));

    private static bool TryGetEvidenceValue(
        IReadOnlyDictionary<string, string> evidence,
        string key,
        out string value)
    {
        // An exact key match is tried first.
        if (evidence.TryGetValue(key, out value!)) {
            return true;
        }

        // As a fallback, the method takes the first key ending in ".evidence.{key}", such as
        // "provider.X.evidence.generation". FirstOrDefault returns a default pair with a null
        // Value when nothing matches, which is why Value is checked for null.
        var match = evidence.FirstOrDefault(item => item.Key.EndsWith($".evidence.{key}", StringComparison.Ordinal));

        if (match.Value is not null) {
            value = match.Value;
            return true;
        }

        // The out parameter must be assigned, so it gets an empty string when the lookup fails.
        value = string.Empty;
        return false;
    }
}
