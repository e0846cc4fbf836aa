/*
 * Opens the PDF export dialog for the given storages and items. If any item is still part of an
 * active export-related job, an alert is shown instead and nothing is exported. The main window
 * comes from the classic desktop lifetime and is used as the owner of both dialogs; it is null
 * under other lifetimes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BusinessLogic.Jobs;
using Domain.Models;
using Localization;
using Microsoft.Extensions.Logging;
using UI.ViewModels.Interfaces;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace UI.ViewModels.WebApp;

public class ExportPdfReportService : IExportPdfReportService
{
    private readonly IDialogProvider _dialogProvider;
    private readonly IJobManager _jobManager;
    private readonly Func<List<StorageViewModel>, List<ItemViewModel>, ExportPdfReportViewModel> _viewModelFactory;
    private readonly ILogger<ExportPdfReportService> _logger;

    public ExportPdfReportService(IDialogProvider dialogProvider, IJobManager jobManager,
        Func<List<StorageViewModel>, List<ItemViewModel>, ExportPdfReportViewModel> viewModelFactory, ILogger<ExportPdfReportService> logger)
    {
        _dialogProvider = dialogProvider;
        _jobManager = jobManager;
        _viewModelFactory = viewModelFactory;
        _logger = logger;
    }

    public async Task ShowAsync(List<StorageViewModel> storageViewModels, List<ItemViewModel> itemViewModels)
    {
        var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        _logger.LogDebug("Exporting {ItemCount} items to PDF", itemViewModels.Count);
        // Builds a hash set so that the check against each item is a constant-time lookup.
        var activeItemIds = _jobManager.GetItemIdsForExportPdfReportRelatedActiveJobs().ToHashSet();

        // A single busy item blocks the whole export; items are not filtered out.
        if (itemViewModels.Any(itemViewModel => activeItemIds.Contains(itemViewModel.ItemModel.Id)))
        {
            _logger.LogDebug("Missing data for PDF export");
            await AlertDialog.Create(Localized.ExportPdfReportMissingDataAlertTitle, Localized.ExportPdfReportMissingDataAlertDescription)
                .WithPrimaryButton(Localized.ButtonOk)
                .ShowDialog<bool>(mainWindow);
            return;
        }

        // The factory creates a new dialog view model on each call, built from the lists passed
        // in.
        var viewModel = _viewModelFactory(storageViewModels, itemViewModels);
        await _dialogProvider.ShowDialog<ExportPdfReportViewModel>(Localized.ExportPdfReportDialogTitle, null, mainWindow, viewModel);
    }
}
