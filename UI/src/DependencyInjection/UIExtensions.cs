/*
 * Registers the UI layer with the dependency container: views and their view models, factories for
 * view models that need arguments known only at run time, the clip viewer's web app and its
 * JavaScript message handlers, export and dialog services, and the handlers that pass
 * business-logic notifications to the UI. Most views and view models are singletons, so each panel
 * and its state last as long as the container. RegisterDialogs is a separate step on an
 * IDialogProvider instance that pairs each dialog view with its view model.
 */
using BusinessLogic.Notifications.Items;
using BusinessLogic.Notifications.Jobs;
using BusinessLogic.Notifications.Storages;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.Sentry.ViewModels;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.Sentry.Views;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.UpdateDialog.ViewModels;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.UpdateDialog.Views;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using FenleNex.Win.SharedDependencies.Utilities.Mediator;
using System;
using System.Collections.Generic;
using UI.Alerts;
using UI.Common;
using UI.Interfaces;
using UI.Notifications.Items;
using UI.Notifications.Jobs;
using UI.Notifications.Storages;
using UI.Types;
using UI.ViewModels;
using UI.ViewModels.ClipViewer;
using UI.ViewModels.ClipViewer.JsMessageHandlers;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp;
using UI.Views;

namespace UI.DependencyInjection
{
    public static class UIExtensions
    {
        public static IServiceCollection AddUIServices(this IServiceCollection services)
        {
            services.AddSingleton<NativeMenuViewModel>();
            services.AddSingleton<NativeMenuView>();
            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<MainWindowView>();

            services.AddSingleton<SettingsView>();
            // SettingsViewModel needs an int only the caller has, so a factory is registered
            // instead of the type; ActivatorUtilities takes the int from the argument and the rest
            // of the constructor from the container, and each call builds a new instance.
            services.AddSingleton<Func<int, SettingsViewModel>>(provider =>
                value => ActivatorUtilities.CreateInstance<SettingsViewModel>(provider, value));

            services.AddSingleton<AboutViewModel>();
            services.AddSingleton<AboutView>();

            services.AddSingleton<StorageListViewModel>();
            services.AddSingleton<StorageListView>();

            services.AddSingleton<MediaFilterListViewModel>();
            services.AddSingleton<MediaFilterListView>();

            services.AddSingleton<CollectionsViewModel>();
            services.AddSingleton<CollectionsView>();

            services.AddSingleton<UtilitiesViewModel>();
            services.AddSingleton<UtilitiesView>();

            services.AddSingleton<ToolbarViewModel>();
            services.AddSingleton<ToolbarView>();

            services.AddSingleton<SearchViewModel>();
            services.AddSingleton<SearchView>();

            services.AddSingleton<SidebarViewModel>();
            services.AddSingleton<SidebarView>();

            services.AddTransient<ICancellableOperation, CancellableOperation>();
            // The transient registration gives a fresh operation per resolve, but singletons
            // resolve once, so this factory lets them create a new CancellableOperation whenever
            // they need one.
            services.AddSingleton<Func<ICancellableOperation>>(provider =>
                () => ActivatorUtilities.CreateInstance<CancellableOperation>(provider)
            );

            // Each call builds a new WebAppViewModel; two of the arguments are strings, so the
            // order they are passed in must match the constructor's.
            services.AddSingleton<Func<Type, string, string, WebAppViewModel>>(provider =>
                (browserType, filePath, windowsWebView2UserDataFolderPath) =>
                    ActivatorUtilities.CreateInstance<WebAppViewModel>(provider, browserType, filePath, windowsWebView2UserDataFolderPath)
            );

            services.AddSingleton<ClipViewerViewModel>();
            services.AddSingleton<ClipViewerView>();

            services.AddSingleton<ClipViewerContextMenuViewModel>();
            // ClipViewerWebApp is a singleton, so the search service below and the message
            // handlers work with the same web app instance.
            services.AddSingleton<ClipViewerWebApp>();
            services.AddSingleton<IClipViewerSelection, ClipViewerSelection>();
            services.AddSingleton<IWebAppDragService, WebAppDragService>();

            // Each of these six handlers is registered for ClipViewerWebApp with the message name
            // it answers to.
            services.AddJsMessageHandler<ClipViewerWebApp, SelectItemsJsMessageHandler>("selectItems");
            services.AddJsMessageHandler<ClipViewerWebApp, RevealLocationItemJsMessageHandler>("revealLocationItem");
            services.AddJsMessageHandler<ClipViewerWebApp, StartDragJsMessageHandler>("startDrag");
            services.AddJsMessageHandler<ClipViewerWebApp, ShowContextMenuJsMessageHandler>("showContextMenu");
            services.AddJsMessageHandler<ClipViewerWebApp, HideContextMenuJsMessageHandler>("hideContextMenu");
            services.AddJsMessageHandler<ClipViewerWebApp, VisibleItemsChangedJsMessageHandler>("visibleItemsChanged");

            services.AddSingleton<IClipViewerStore, ClipViewerStore>();
            // The clip viewer's WebAppViewModel is passed explicitly, so building the search
            // service resolves ClipViewerWebApp first.
            services.AddSingleton<IClipViewerSearchService>(provider =>
                ActivatorUtilities.CreateInstance<ClipViewerSearchService>(
                    provider,
                    [provider.GetRequiredService<ClipViewerWebApp>().WebAppViewModel]
                )
            );
            services.AddSingleton<IClipViewerSearchFilter, ClipViewerSearchFilter>();
            services.AddSingleton<IClipViewerService, ClipViewerService>();

            services.AddSingleton<IExportPdfReportService, ExportPdfReportService>();
            services.AddSingleton<Func<ExportPdfReportWebApp>>(provider =>
                () => ActivatorUtilities.CreateInstance<ExportPdfReportWebApp>(provider)
            );
            // Each call gives the export view model a brand-new ExportPdfReportWebApp plus the
            // storages and items to report on, so separate exports do not share a web app.
            services.AddSingleton<Func<List<StorageViewModel>, List<ItemViewModel>, ExportPdfReportViewModel>>(provider =>
                (storageViewModels, itemViewModels) => ActivatorUtilities.CreateInstance<ExportPdfReportViewModel>(provider, provider.GetRequiredService<Func<ExportPdfReportWebApp>>()(), storageViewModels, itemViewModels)
            );
            services.AddSingleton<ExportPdfReportView>();

            services.AddSingleton<InspectorViewModel>();
            services.AddSingleton<InspectorView>();

            // The job view models have no views registered here; as singletons, every consumer
            // gets the same instance and state.
            services.AddSingleton<JobManagerViewModel>();
            services.AddSingleton<ImageTextEmbeddingsModelDownloadJobViewModel>();
            services.AddSingleton<ItemRelatedJobsViewModel>();
            services.AddSingleton<AnalyzingMediaJobsViewModel>();

            services.AddSingleton<FooterViewModel>();
            services.AddSingleton<FooterView>();

            services.AddSingleton<IDialogProvider, DialogProvider>();
            // Keyed by AlertDialogType, so this alert is resolved with that key rather than as a
            // plain IAlertDialog.
            services.AddKeyedSingleton<IAlertDialog, ImageTextEmbeddingsModelDownloadAlertDialog>(
                AlertDialogType.ImageTextEmbeddingsModelDownload
            );

            // All consumers share WeakReferenceMessenger.Default, which holds recipients through
            // weak references.
            services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
            // Eight handlers are registered for the same JobNotification type; the UI. prefix
            // selects the handlers from the UI namespace.
            services.AddNotificationHandler<UI.Notifications.Storages.StorageStateChangedNotificationHandler, StorageStateChangedNotification>();
            services.AddNotificationHandler<ItemResetNotificationHandler, ItemResetNotification>();
            services.AddNotificationHandler<UI.Notifications.Jobs.ScanJobNotificationHandler, FenleNex.Win.SharedDependencies.Utilities.JobProcessing.JobNotification>();
            services.AddNotificationHandler<UI.Notifications.Jobs.AddOrUpdateItemsJobNotificationHandler, FenleNex.Win.SharedDependencies.Utilities.JobProcessing.JobNotification>();
            services.AddNotificationHandler<MetadataJobNotificationHandler, FenleNex.Win.SharedDependencies.Utilities.JobProcessing.JobNotification>();
            services.AddNotificationHandler<GeneratePosterThumbnailJobNotificationHandler, FenleNex.Win.SharedDependencies.Utilities.JobProcessing.JobNotification>();
            services.AddNotificationHandler<GenerateThumbnailsJobNotificationHandler, FenleNex.Win.SharedDependencies.Utilities.JobProcessing.JobNotification>();
            services.AddNotificationHandler<ImageEmbeddingJobNotificationHandler, FenleNex.Win.SharedDependencies.Utilities.JobProcessing.JobNotification>();
            services.AddNotificationHandler<DownloadSigLip2ModelJobProgressNotificationHandler, DownloadSigLip2ModelJobProgressNotification>();
            services.AddNotificationHandler<DownloadSigLip2ModelJobNotificationHandler, FenleNex.Win.SharedDependencies.Utilities.JobProcessing.JobNotification>();
            services.AddNotificationHandler<JobNotificationHandler, FenleNex.Win.SharedDependencies.Utilities.JobProcessing.JobNotification>();

            return services;
        }

        /// <summary>
        /// Pairs each dialog view type with its view model type, including the update and
        /// license-activation dialogs from the shared component library.
        /// </summary>
        public static void RegisterDialogs(this IDialogProvider dialogProvider)
        {
            dialogProvider.RegisterDialog<SentryView, SentryViewModel>();
            dialogProvider.RegisterDialog<UpdateDialogView, UpdateDialogViewModel>();
            dialogProvider.RegisterDialog<SettingsView, SettingsViewModel>();
            dialogProvider.RegisterDialog<AboutView, AboutViewModel>();
            dialogProvider.RegisterDialog<FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.ActivateLicense.ActivateLicenseView, FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.ActivateLicense.ActivateLicenseViewModel>();
            dialogProvider.RegisterDialog<ExportPdfReportView, ExportPdfReportViewModel>();
        }
    }
}
