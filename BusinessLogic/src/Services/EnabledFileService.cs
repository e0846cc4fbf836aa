/*
 * Reads and writes a small JSON record kept in a dot-prefixed folder under a storage root.
 * ReadAsync returns None when the file is absent or unreadable. When the JSON will not parse, it
 * pulls the StorageIdentifier out with a regular expression, rewrites the file in valid form and
 * returns the recovered record. WriteAsync creates the folder, writes the record, then marks the
 * folder hidden. Both directions go through StorageIdentifierConverter, so a file written by one
 * side reads back on the other.
 */
using BusinessLogic.Converters;
using BusinessLogic.Interfaces;
using Domain.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Services;

/// <summary>
/// Service for reading and writing EnabledFileData.
/// </summary>
public class EnabledFileService : IEnabledFileService
{
    private readonly ILogger<EnabledFileService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="EnabledFileService"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    public EnabledFileService(ILogger<EnabledFileService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Option<EnabledFileData>> ReadAsync(StorageRoot storageRoot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // WriteAsync builds this path the same way; the two must stay identical or reads will miss
        // written files.
        string filePath = Path.Combine(storageRoot, ".CanopyEnabled", "CanopyEnabled.json");

        // A missing file is an expected state rather than an error, so None is returned without
        // logging.
        if (!File.Exists(filePath))
        {
            return Option.None<EnabledFileData>();
        }

        try
        {
            string jsonContent = await File.ReadAllTextAsync(filePath, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            // DeserializeObject returns null for content such as the literal null, which Option.Some
            // turns into None.
            EnabledFileData? data = JsonConvert.DeserializeObject<EnabledFileData>(jsonContent, new StorageIdentifierConverter());

            return Option.Some(data);

        }
        catch (JsonException ex)
        {
            _logger.LogError($"Failed to parse file at {filePath}. Error: {ex.Message}");

            // Live Heal: Attempt to recover by extracting the value manually and rewriting the file
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The file is read again because the first read's content is scoped to the try
                // block and cannot be seen from this catch.
                string jsonContent = await File.ReadAllTextAsync(filePath, cancellationToken);

                // Captures the first quoted value after "StorageIdentifier", allowing whitespace
                // around the colon, so content that starts with {"StorageIdentifier": "abc", and
                // then breaks off still yields abc.
                Match match = new Regex("\"StorageIdentifier\"\\s*:\\s*\"([^\"]+)\"").Match(jsonContent);
                // A missing or whitespace-only capture leaves this block, and the method falls
                // through to return None.
                if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    StorageIdentifier storageIdentifier = new StorageIdentifier(match.Groups[1].Value);
                    _logger.LogInformation($"Successfully extracted Identifier {storageIdentifier} from malformed JSON file.");

                    EnabledFileData recovered = new(storageIdentifier);

                    // Auto-Heal: Overwrite the bad file with a valid one
                    try
                    {
                        // The rewrite uses indented output, with StorageIdentifierConverter as
                        // WriteAsync, so the repaired file reads back.
                        jsonContent = JsonConvert.SerializeObject(recovered, Formatting.Indented, new StorageIdentifierConverter());
                        await File.WriteAllTextAsync(filePath, jsonContent, cancellationToken);
                    }
                    catch (Exception writeEx)
                    {
                        // A failed rewrite is only logged and the recovered record is still
                        // returned, so the next read runs this recovery again.
                        _logger.LogError($"Failed to write corrected Identifier to file: {writeEx.Message}");
                    }

                    return Option.Some(recovered);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during recovery is rethrown rather than logged as an extraction
                // failure.
                throw;
            }
            catch (Exception extractEx)
            {
                _logger.LogError($"Failed to extract Identifier from malformed JSON: {extractEx.Message}");
            }
        }
        catch (OperationCanceledException)
        {
            // Listed before the general Exception clause, so cancellation during the first read
            // reaches the caller instead of becoming None.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error reading file at {filePath}. Error: {ex.Message}");
        }

        // Reached after a logged read error, or after a parse failure from which no identifier
        // could be recovered.
        return Option.None<EnabledFileData>();
    }

    /// <inheritdoc />
    public async Task WriteAsync(StorageRoot storageRoot, EnabledFileData data, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        string filePath = Path.Combine(storageRoot, ".CanopyEnabled", "CanopyEnabled.json");
        // This is the dot-prefixed folder, which is created and then hidden below.
        string? directoryPath = Path.GetDirectoryName(filePath);

        try
        {
            // Create directory if it doesn't exist
            Directory.CreateDirectory(directoryPath!);

            cancellationToken.ThrowIfCancellationRequested();

            // Serialize to JSON
            string jsonContent = JsonConvert.SerializeObject(data, [new StorageIdentifierConverter()]);

            // Write to file
            await File.WriteAllTextAsync(filePath, jsonContent, cancellationToken);

            // Set the hidden attribute for clean user experience
            try
            {
                DirectoryInfo dirInfo = new(directoryPath!);
                // OR-ing the flag keeps the folder's existing attributes; this runs after every
                // successful write, even when the folder already existed.
                dirInfo.Attributes |= FileAttributes.Hidden;
            }
            catch (Exception ex)
            {
                // Failing to hide the folder is only a warning, because the data has already been
                // written.
                _logger.LogWarning($"Failed to set hidden attribute on directory: {directoryPath}. Error: {ex.Message}");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to write enabled file data to {filePath}. Error: {ex.Message}");
            // Unlike ReadAsync, other failures are rethrown after logging, so callers learn the
            // write did not happen.
            throw;
        }
    }

}
