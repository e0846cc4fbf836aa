/*
 * Converts a StorageIdentifier to and from a plain JSON string value for Newtonsoft.Json.
 */
using Domain.Models;
using Newtonsoft.Json;

namespace BusinessLogic.Converters;

public class StorageIdentifierConverter : JsonConverter<StorageIdentifier>
{
    public override void WriteJson(JsonWriter writer, StorageIdentifier value, JsonSerializer serializer)
    {
        // A null identifier is written as JSON null.
        writer.WriteValue(value?.Value);
    }

    public override StorageIdentifier ReadJson(
        JsonReader reader,
        Type objectType,
        StorageIdentifier existingValue,
        bool hasExistingValue,
        JsonSerializer serializer
    )
    {
        var raw = reader.Value?.ToString();
        // Null, empty or whitespace text, such as a JSON null token or "  ", is rejected with an
        // exception; "abc" becomes StorageIdentifier("abc").
        if (!string.IsNullOrWhiteSpace(raw))
        {
            return new StorageIdentifier(raw);
        }

        throw new JsonSerializationException($"Unable to parse '{raw}' as a StorageIdentifier");
    }
}
