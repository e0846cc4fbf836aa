/*
 * Backs the PDF report export dialog, holding the report name, description, notes, logo and theme
 * that the user edits and pushing them into an embedded web page that renders the report. When the
 * page signals it is initialized, the theme goes first, then sections built from the storages with
 * their items, then the details. After that, each edit to the name, description, notes or logo
 * resends the full details, and theme changes are saved to settings and sent. Export prints the
 * page to PDF and closes the window only when that succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Domain;
using Localization;
using Microsoft.Extensions.Logging;
using Settings;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using UI.Helpers;
using UI.ViewModels.ExportPdfReport.Dtos;
using UI.ViewModels.ExportPdfReport.Mappings;
using UI.ViewModels.WebApp.Models;
using UI.ViewModels.WebApp.Mappings;
using UI.ViewModels.WebApp;

namespace UI.ViewModels;

public partial class ExportPdfReportViewModel : ViewModelBase
{
    private readonly IDialogProvider _dialogProvider;
    private readonly ISettings _settings;
    private readonly ILogger<ExportPdfReportViewModel> _logger;
    /// <summary>
    /// The storage and item lists are read only inside the OnInitialized handler, to fill the
    /// page's sections and items.
    /// </summary>
    private readonly List<StorageViewModel> _storageViewModels;
    private readonly List<ItemViewModel> _itemViewModels;

    [ObservableProperty]
    private IImage? _dropZonePreviewImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveReportName))]
    private string? _reportName;

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    private string? _notes;

    [ObservableProperty]
    private bool _isLightMode;

    /// <summary>
    /// Logo as a data URI sent to the page, falling back to the app icon data URL when no logo file
    /// is set or found.
    /// </summary>
    private string? _image;

    public ExportPdfReportWebApp ExportPdfReportWebApp { get; }
    
    public NativeWebViewViewModel NativeWebViewViewModel => ExportPdfReportWebApp.NativeWebViewViewModel;
    
    public string DefaultReportName => string.Format(Localized.ExportPdfReportDefaultReportName, "Canopy");
    
    /// <summary>
    /// A name that is null, empty or whitespace, such as "  ", falls back to the localized default
    /// with "Canopy" inserted into it.
    /// </summary>
    public string EffectiveReportName => !string.IsNullOrWhiteSpace(ReportName) ? ReportName : DefaultReportName;

    public ExportPdfReportViewModel(IDialogProvider dialogProvider,
                                    ISettings settings,
                                    ILogger<ExportPdfReportViewModel> logger,
                                    ExportPdfReportWebApp exportPdfReportWebApp,
                                    List<StorageViewModel> storageViewModels,
                                    List<ItemViewModel> itemViewModels)
    {
        _dialogProvider = dialogProvider;
        _settings = settings;
        _logger = logger;
        _storageViewModels = storageViewModels;
        _itemViewModels = itemViewModels;
        
        ExportPdfReportWebApp = exportPdfReportWebApp;
        // Assigning through the property runs OnIsLightModeChanged when the stored value differs
        // from false, and the theme is sent again once the page is initialized.
        IsLightMode = _settings.ExportPdfReportIsLightMode;
        LoadImageFromSettings();
        
        _logger.LogDebug("Initializing PDF report");
        
        // The steps are awaited one by one, so the page has its theme and items before it receives
        // the details.
        ExportPdfReportWebApp.WebAppViewModel.OnInitialized = async () =>
        {
            await ExportPdfReportWebApp.SetThemeAsync(IsLightMode);
                
            // Each storage becomes one section, and each item is placed by mapping its StorageId
            // to a SectionId and converted to a report DTO.
            var sections = _storageViewModels.Select(storageViewModel => storageViewModel.ToSectionDescriptor()).ToList();
            await ExportPdfReportWebApp.WebAppViewModel.UpdateAsync(sections, _itemViewModels, 
                                                                    itemViewModel => SectionId.FromStorage(itemViewModel.StorageId), 
                                                                    itemViewModel => itemViewModel.ToPdfReportDataDto());
            await SendDetailsAsync();
        };
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        // The result is false when there is no web view, no storage provider or the save picker
        // was cancelled, and the dialog then stays open.
        var success = await ExportPdfReportWebApp.PrintToPdfAsync(EffectiveReportName);
        if (success)
        {
            _dialogProvider.CloseWindow(this);
        }
    }
    
    [RelayCommand]
    private void CancelExport()
    {
        _dialogProvider.CloseWindow(this);
    }
    
    public IReadOnlyList<string> ImageExtensions => ExportPdfReportExtension.SupportedImageExtensions;
    
    [RelayCommand]
    private async Task LogoDroppedAsync(IReadOnlyList<string> paths)
    {
        // A drop with no paths is ignored, and when several files are dropped only the first is
        // used.
        if (paths is null || paths.Count == 0)
        {
            return;
        }

        var path = paths.First();
        // The preview bitmap is decoded from the path, and the file is then read again to build
        // the data URI, whose media type comes from the path.
        DropZonePreviewImage = new Bitmap(path);

        var bytes = await File.ReadAllBytesAsync(path);
        _image = ExportPdfReportExtension.ToDataUri(bytes, ExportPdfReportExtension.GetImageMediaType(path));

        // Saving the path lets LoadImageFromSettings restore this logo the next time the dialog
        // opens.
        _settings.SetExportPdfReportImagePath(path);

        await SendDetailsAsync();
    }

    [RelayCommand]
    private void LogoCleared()
    {
        DropZonePreviewImage = null;
        // Clearing falls back to the app icon rather than to no logo, and the saved path is
        // removed so later dialogs also start with the icon.
        _image = UIDefines.AppIcon128DataUrl;

        _settings.SetExportPdfReportImagePath(null);

        // The command is synchronous, so the send is started without being awaited.
        _ = SendDetailsAsync();
    }
    
    private void LoadImageFromSettings()
    {
        var path = _settings.ExportPdfReportImagePath;
        // A saved path whose file no longer exists falls back to the icon, but the path is left in
        // settings.
        if (path is null || !File.Exists(path))
        {
            _image = UIDefines.AppIcon128DataUrl;
            return;
        }

        DropZonePreviewImage = new Bitmap(path);

        // The file is read synchronously because this runs from the constructor.
        var bytes = File.ReadAllBytes(path);
        _image = ExportPdfReportExtension.ToDataUri(bytes, ExportPdfReportExtension.GetImageMediaType(path));
    }
     
    /// <summary>
    /// All four fields go in every call, so changing one of them resends the name, description,
    /// logo and notes together.
    /// </summary>
    private Task SendDetailsAsync() => ExportPdfReportWebApp.SetDetailsAsync(
        new ExportPdfReportDetailsDto(EffectiveReportName, Description, _image, Notes));
    
    partial void OnReportNameChanged(string? value)
    {
        // These change hooks run synchronously, so each send is started and not awaited.
        _ = SendDetailsAsync();
    }

    partial void OnDescriptionChanged(string? value)
    {
        _ = SendDetailsAsync();
    }

    partial void OnNotesChanged(string? value)
    {
        _ = SendDetailsAsync();
    }

    partial void OnIsLightModeChanged(bool value)
    {
        // The choice is saved before it is sent, so it persists even if the page is not ready yet.
        _settings.SetExportPdfReportIsLightMode(value);
        _ = ExportPdfReportWebApp.SetThemeAsync(value);
    }
}
