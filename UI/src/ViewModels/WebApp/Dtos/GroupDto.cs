namespace UI.ViewModels.WebApp.Dtos;

#region GroupDto

using System.Text.Json;
using System.Text.Json.Serialization;
 

/// <summary>
/// The positional parameters are redeclared as properties only to set lowercase JSON names.
/// Renaming a name here changes what the web view receives.
/// </summary>
public record GroupDto(string Id, string SectionId, string Name)
{
    /// <summary>
    /// Primary key, creado en C#
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = Id;

    /// <summary>
    /// Clave foránea al storage (vacía si es útil para colecciones)
    /// </summary>
    [JsonPropertyName("sectionId")]
    public string SectionId { get; init; } = SectionId;

    /// <summary>
    /// Nombre del Grupo
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = Name;
}

#endregion
