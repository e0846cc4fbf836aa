/*
 * Describes a web app section as JSON, writing Kind and Layout as enum member names rather than
 * numbers; Layout falls back to Grouped when it is not supplied.
 */
using System.Text.Json.Serialization;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.WebApp.Dtos;

public record SectionDto(
    [property: JsonPropertyName("id")]     string        Id,
    [property: JsonPropertyName("name")]   string        Name,
    [property: JsonPropertyName("kind"),
     JsonConverter(typeof(JsonStringEnumConverter<SectionKind>))]
                                           SectionKind   Kind,
    [property: JsonPropertyName("online")] bool          IsOnline,
    [property: JsonPropertyName("icon")]   string        Icon,
    [property: JsonPropertyName("layout"),
     JsonConverter(typeof(JsonStringEnumConverter<SectionLayout>))]
                                           SectionLayout Layout   = SectionLayout.Grouped
);
