using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace UI.ViewModels.WebApp.Dtos;

#region ItemDto

using System;
using System.Text.Json;
using System.Collections.Generic;
 
/// <summary>
/// DTO (Data Transfer Object) for Item.
/// </summary>
public record ItemDto(
    string Id,
    List<string> SectionIds,
    List<string> GroupIds,
    string Filename,
    long FileSize,
    int Duration,
    string Image,
    ItemDtoType Type,
    ItemDtoState? State,
    AdditionalDataDto AdditionalData = null,
    long? CreationDate = null)
{
    /// <summary>
    /// Primary key, created in C#
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = Id;

    /// <summary>
    /// Storage/Collections IDs where this item belongs (for joins)
    /// </summary>
    [JsonPropertyName("sectionIds")]
    public List<string> SectionIds { get; init; } = SectionIds;

    /// <summary>
    /// Group IDs where this item belongs (foreign key)
    /// </summary>
    [JsonPropertyName("groupIds")]
    public List<string> GroupIds { get; init; } = GroupIds;

    /// <summary>
    /// Name of item's file. This naming includes its extension
    /// </summary>
    [JsonPropertyName("filename")]
    public string Filename { get; init; } = Filename;

    /// <summary>
    /// Size of file in bytes
    /// </summary>
    [JsonPropertyName("filesize")]
    public long FileSize { get; init; } = FileSize;

    /// <summary>
    /// Duration is in seconds
    /// </summary>
    [JsonPropertyName("duration")]
    public int Duration { get; init; } = Duration;

    /// <summary>
    /// Image is stored in base64 encoding
    /// </summary>
    [JsonPropertyName("image")]
    public string Image { get; init; } = Image;

    /// <summary>
    /// Written as the enum member's name, not its number. Renaming an ItemDtoType member changes
    /// the JSON the web view reads, even though the C# compiles unchanged.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter<ItemDtoType>))]
    public ItemDtoType Type { get; init; } = Type;
    
    /// <summary>
    /// Also written by name. A null State is still emitted as JSON null. This differs from
    /// AdditionalData below, which is left out entirely when null. CreationDate behaves like State.
    /// </summary>
    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter<ItemDtoState>))]
    public ItemDtoState? State { get; init; } = State;

    /// <summary>
    /// Additional data varies based on the item 'Type'. 'null' if no additional data at all
    /// </summary>
    [JsonPropertyName("additionalData")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AdditionalDataDto AdditionalData { get; init; } = AdditionalData;

    /// <summary>
    /// Optional metadata
    /// </summary>
    [JsonPropertyName("creationDate")]
    public long? CreationDate { get; init; } = CreationDate;
}
#endregion
