/*
 * Additional web app data carrying image strings serialized under "images".
 */
using System.Text.Json.Serialization;
using UI.ViewModels.WebApp.Dtos;

namespace UI.ViewModels.ClipViewer.Dtos;

public record ClipViewerDataDto([property: JsonPropertyName("images")] List<string> Images) : AdditionalDataDto;
