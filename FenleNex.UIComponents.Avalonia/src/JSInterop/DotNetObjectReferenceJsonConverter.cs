using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

/// <summary>
/// Writes an object reference as {"__dotNetObject": ObjectId}, the shape the page's avalonia.js reads.
/// </summary>
public sealed class DotNetObjectReferenceJsonConverter : JsonConverterFactory
{
    public const string PropertyName = "__dotNetObject";

    public override bool CanConvert(Type typeToConvert) => typeof(IDotNetObjectReference).IsAssignableFrom(typeToConvert);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert))!;

    private sealed class Converter<TReference> : JsonConverter<TReference> where TReference : IDotNetObjectReference
    {
        public override TReference Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException("Object references are only sent to script.");

        public override void Write(Utf8JsonWriter writer, TReference value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber(PropertyName, value.ObjectId);
            writer.WriteEndObject();
        }
    }
}
