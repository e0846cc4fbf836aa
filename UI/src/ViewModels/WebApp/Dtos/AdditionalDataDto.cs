/*
 * Serializes an item's extra data polymorphically: a "kind" property of "pdfReport" or
 * "clipViewer" selects the concrete record.
 */
using System.Text.Json.Serialization;
using UI.ViewModels.ClipViewer.Dtos;
using UI.ViewModels.ExportPdfReport.Dtos;

namespace UI.ViewModels.WebApp.Dtos;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(PdfReportDataDto), "pdfReport")]
[JsonDerivedType(typeof(ClipViewerDataDto), "clipViewer")]
public abstract record AdditionalDataDto {}
