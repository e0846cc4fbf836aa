/*
 * Carries a report's name, description, image and notes, serialized as JSON under the camel-case
 * names "reportName", "description", "image" and "notes".
 */
using System.Text.Json.Serialization;

namespace UI.ViewModels.ExportPdfReport.Dtos;

public record ExportPdfReportDetailsDto(
    [property: JsonPropertyName("reportName")] string ReportName,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("image")] string Image,
    [property: JsonPropertyName("notes")] string Notes
);
