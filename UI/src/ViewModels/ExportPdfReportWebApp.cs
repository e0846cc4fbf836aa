/*
 * Wraps the web app view model that hosts the report page, sending it report details as JSON and a
 * theme name as named bridge messages, and saves the rendered page as a PDF. The view model comes
 * from a factory given this type, the report page path and a WebView2 user data folder. For
 * printing, WindowsPrintToPdfStreamAsync asks the user for a target file and copies the web view's
 * PDF stream into it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Domain;
using Constants = Domain.Constants;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using UI.ViewModels.ExportPdfReport.Dtos;

namespace UI.ViewModels;

public class ExportPdfReportWebApp
{
    private readonly ILogger<ExportPdfReportWebApp> _logger;
    
    /// <summary>
    /// Names of the bridge messages that the page receives.
    /// </summary>
    private const string SetExportPdfReportDetails = "setExportPdfReportDetails";
    private const string SetTheme = "setTheme";

    public WebAppViewModel WebAppViewModel { get; }
    public NativeWebViewViewModel NativeWebViewViewModel => WebAppViewModel.NativeWebViewViewModel;
    
    public ExportPdfReportWebApp(Func<Type, string, string, WebAppViewModel> webAppViewModelFactory,
                                 ILogger<ExportPdfReportWebApp> logger)
    {
        _logger = logger;

        WebAppViewModel = webAppViewModelFactory(typeof(ExportPdfReportWebApp), Constants.ExportPdfReport.FilePath, Constants.ExportPdfReport.WindowsWebView2UserDataFolderPath);
    }
    
    public async Task SetDetailsAsync(ExportPdfReportDetailsDto report)
    {
        // Serializing runs on the thread pool, since the DTO can carry a whole image as a data
        // URI.
        var message = await Task.Run(() => JsonSerializer.Serialize(report));
        
        await WebAppViewModel.InvokeBridgeMessageAsync(SetExportPdfReportDetails, message);
    }
    
    /// <summary>
    /// A true value sends "light" and false sends "dark".
    /// </summary>
    public Task SetThemeAsync(bool isLightMode) => WebAppViewModel.InvokeBridgeMessageAsync(SetTheme, isLightMode ? "light" : "dark");
    
    public async Task<bool> PrintToPdfAsync(string fileName)
    {
        // Without a created native web view there is nothing to print, and false tells the caller
        // nothing was exported.
        if (NativeWebViewViewModel.NativeWebView is null)
        {
            return false;
        }
        
        return await WindowsPrintToPdfStreamAsync.RunAsync(NativeWebViewViewModel.NativeWebView, fileName, _logger);
    }
}

internal static class WindowsPrintToPdfStreamAsync
{
    internal static async Task<bool> RunAsync(NativeWebView nativeWebView, string fileName, ILogger<ExportPdfReportWebApp> logger)
    {
        // The pattern needs a desktop lifetime whose main window has a storage provider, and
        // otherwise returns false before any picker is shown.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow.StorageProvider: { } storageProvider })
        {
            return false;
        }

        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save PDF",
            SuggestedFileName = fileName,
            DefaultExtension = "pdf",
            FileTypeChoices =
            [
                new FilePickerFileType("PDF")
                {
                    Patterns = ["*.pdf"]
                }
            ]
        });

        // A null file means the user cancelled the picker.
        if (file is null)
        {
            return false;
        }
        
        // Both streams are disposed by await using when the method ends, after the copy finishes.
        await using var outputStream = await file.OpenWriteAsync();
        logger.LogDebug($"Exporting report as PDF to '{file.Path}'");
        await using var pdfStream = await nativeWebView.PrintToPdfStreamAsync();
        await pdfStream.CopyToAsync(outputStream);
        return true;
    }
}
