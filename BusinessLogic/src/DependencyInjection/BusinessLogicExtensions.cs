/*
 * Registers the business-logic layer in a dependency-injection container. It covers a Hermes
 * service picked by a setting, storage, hashing and download helpers, app migrations, mediator
 * notification handlers, CQRS command and query handlers, job factories, and one job processor per
 * job type. Each job factory is a transient wrapper around a delegate that resolves shared
 * singletons from the captured provider every time a job is built, then combines them with the
 * per-job arguments the caller supplies. The passed-in settings object is read twice: at the first
 * resolution of IHermesService, and immediately, here, for the three configurable processor
 * counts.
 */
using BusinessLogic.Features.Collections;
using BusinessLogic.Features.Deinitialize;
using BusinessLogic.Features.EditReady;
using BusinessLogic.Features.Initialize;
using BusinessLogic.Features.Items;
using BusinessLogic.Features.Items.AddChecksum;
using BusinessLogic.Features.Items.UpdatePosterThumbnail;
using BusinessLogic.Features.Metadata;
using BusinessLogic.Features.Storages;
using BusinessLogic.Features.Tags;
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using BusinessLogic.Migrations.MultipleThumbnails;
using BusinessLogic.Migrations.ThumbnailFileExtension;
using BusinessLogic.Notifications.Jobs;
using BusinessLogic.Notifications.Storages;
using BusinessLogic.Notifications.Volumes;
using BusinessLogic.RequiredDownloads;
using BusinessLogic.Services;
using BusinessLogic.VolumeChangedNotifiers;
using DataAccess.Repositories;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using ImageTextEmbeddings;
using ImageTextEmbeddings.Pooling;
using ImageTextEmbeddings.SigLip2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Settings;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.Hardware.StorageIdentification;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using FenleNex.Win.SharedDependencies.Utilities.SharedResource;
using System;
using System.Collections.Generic;

namespace BusinessLogic.DependencyInjection;
public static class BusinessLogicExtensions
{
    /// <summary>
    /// Returns the same collection it was given, so calls can be chained. Jobs and handlers also
    /// resolve ISettings, repositories and IPostHogService from the container when they are built,
    /// so those must be resolvable by then.
    /// </summary>
    public static IServiceCollection AddBusinessLogic(this IServiceCollection services, ISettings settings)
    {
        // Both Hermes implementations are registered as concrete singletons. This way
        // IHermesService hands out the very same instance that a direct request for the concrete
        // type would get, rather than a second copy.
        services.AddSingleton<HermesSdkService>();
        services.AddSingleton<HermesCliService>();
        // HermesSDKEnabled is read inside the lambda, when IHermesService is first resolved, not
        // when this method runs. Because the result is a singleton, changing the flag afterwards
        // does not switch implementations until the container is rebuilt.
        services.AddSingleton<IHermesService>(sp => settings.HermesSDKEnabled ? sp.GetRequiredService<HermesSdkService>() : sp.GetRequiredService<HermesCliService>());
        services.AddSingleton<IEnabledFileService, EnabledFileService>();
        services.AddSingleton<IStorageIdentificationService, StorageIdentificationService>();
        services.AddSingleton<IStorageService, StorageService>();
        services.AddSingleton<IItemJobsService, ItemJobsService>();
        services.AddSingleton<IHashingService, HashingService>();
        // Registers IHttpClientFactory and its supporting services from Microsoft.Extensions.Http,
        // so types built by the container can request HTTP clients from it.
        services.AddHttpClient();
        services.AddSingleton<IFileDownloader, FileDownloader>();
        // Keyed by RequiredDownloadInfoKey.SigLip2. The DownloadSigLip2ModelJob factory below
        // resolves it with that same key, so the key on both sides must match or resolution
        // throws.
        services.AddKeyedSingleton<IRequiredDownloadInfo, SigLip2RequiredDownloadInfo>(RequiredDownloadInfoKey.SigLip2);
        // Registers the system clock as the TimeProvider instance. Any consumer that takes a
        // TimeProvider gets real wall-clock time.
        services.AddSingleton(TimeProvider.System);

        // Both IAppMigration registrations are kept. Resolving IEnumerable<IAppMigration> yields
        // them in this order, ThumbnailFileExtensionMigration first. Resolving a single
        // IAppMigration yields only the last one registered.
        services.AddSingleton<IAppMigration, ThumbnailFileExtensionMigration>();
        services.AddSingleton<IAppMigration, MultipleThumbnailsMigration>();
        services.AddSingleton<IAppMigrationSevice, AppMigrationSevice>();

        services.AddSingleton<IVolumeChangedNotifier, WindowsVolumeChangedNotifier>();

        // AddMediator must come first because the handler registrations chain off its return
        // value. JobNotification has four handlers; volume-changed and storage-state notifications
        // have one each.
        services
            .AddMediator()
            .AddNotificationHandler<ScanJobNotificationHandler, JobNotification>()
            .AddNotificationHandler<AddOrUpdateItemsJobNotificationHandler, JobNotification>()
            .AddNotificationHandler<FailedItemJobNotificationHandler, JobNotification>()
            .AddNotificationHandler<ImageEmbeddingBackfillJobNotificationHandler, JobNotification>()
            .AddNotificationHandler<VolumeChangedNotificationHandler, VolumeChangedNotification>()
            .AddNotificationHandler<StorageStateChangedNotificationHandler, StorageStateChangedNotification>();

        // Every handler is a singleton, so one instance serves all calls for the app's lifetime.
        // In each interface, the type argument after the command or query is the result type the
        // handler returns.
        services.AddSingleton<ICommandHandler<InitializeCommand>, InitializeCommandHandler>();
        services.AddSingleton<ICommandHandler<AddJobsNotRequiringStorageCommand>, AddJobsNotRequiringStorageCommandHandler>();
        services.AddSingleton<ICommandHandler<DeinitializeCommand>, DeinitializeCommandHandler>();
        services.AddSingleton<IQueryHandler<GetItemsForStoragesQuery, IEnumerable<Domain.Models.ItemModel>>, GetItemsForStoragesQueryHandler>();
        services.AddSingleton<IQueryHandler<GetItemsByIdsQuery, IEnumerable<Domain.Models.ItemModel>>, GetItemsByIdsQueryHandler>();
        services.AddSingleton<ICommandHandler<AddOrUpdateStorageCommand, Domain.Models.StorageModel>, AddOrUpdateStorageCommandHandler>();
        services.AddSingleton<ICommandHandler<DeleteStorageCommand>, DeleteStorageCommandHandler>();
        services.AddSingleton<IQueryHandler<GetAllStoragesQuery, IEnumerable<Domain.Models.StorageModel>>, GetAllStoragesQueryHandler>();
        // The two handlers here are registered as query handlers even though their request types
        // are named as commands. One returns an Option that may hold no StorageRoot; the other
        // returns a bool.
        services.AddSingleton<IQueryHandler<GetStorageRootCommand, Option<Domain.Models.StorageRoot>>, GetStorageRootCommandHandler>();
        services.AddSingleton<IQueryHandler<GetStorageStateCommand, bool>, GetStorageStateCommandHandler>();
        services.AddSingleton<ICommandHandler<ScanForChangesCommand>, ScanForChangesCommandHandler>();
        services.AddSingleton<ICommandHandler<SendToEditReadyCommand>, SendToEditReadyCommandHandler>();
        services.AddSingleton<ICommandHandler<UpdateItemsCommand, IEnumerable<Domain.Models.ItemModel>>, UpdateItemsCommandHandler>();
        services.AddSingleton<ICommandHandler<HideItemCommand>, HideItemCommandHandler>();
        services.AddSingleton<ICommandHandler<UnhideItemCommand>, UnhideItemCommandHandler>();
        services.AddSingleton<ICommandHandler<ReprocessItemsCommand>, ReprocessItemsCommandHandler>();
        services.AddSingleton<ICommandHandler<AddOrUpdateItemTagsCommand, IEnumerable<Domain.Models.ItemTagModel>>, AddOrUpdateItemTagsCommandHandler>();
        services.AddSingleton<ICommandHandler<DeleteItemTagsCommand>, DeleteItemTagsCommandHandler>();
        services.AddSingleton<ICommandHandler<CreateCollectionCommand, Domain.Models.CollectionModel>, CreateCollectionCommandHandler>();
        services.AddSingleton<ICommandHandler<RenameCollectionCommand, Domain.Models.CollectionModel>, RenameCollectionCommandHandler>();
        services.AddSingleton<ICommandHandler<DeleteCollectionCommand>, DeleteCollectionCommandHandler>();
        services.AddSingleton<IQueryHandler<GetAllCollectionsQuery, IEnumerable<Domain.Models.CollectionModel>>, GetAllCollectionsQueryHandler>();
        services.AddSingleton<ICommandHandler<AddItemsToCollectionCommand, Domain.Models.CollectionModel>, AddItemsToCollectionCommandHandler>();
        services.AddSingleton<ICommandHandler<RemoveItemsFromCollectionCommand, Domain.Models.CollectionModel>, RemoveItemsFromCollectionCommandHandler>();
        services.AddSingleton<ICommandHandler<AddOrUpdateMetadataFieldValuesCommand, IEnumerable<Domain.Models.MetadataFieldValueModel>>, AddOrUpdateMetadataFieldValuesCommandHandler>();
        services.AddSingleton<ICommandHandler<DeleteMetadataFieldValuesCommand>, DeleteMetadataFieldValuesCommandHandler>();
        services.AddSingleton<ICommandHandler<AddChecksumCommand>, AddChecksumCommandHandler>();
        services.AddSingleton<IQueryHandler<SearchEmbeddingsQuery, IReadOnlyList<Domain.Models.ItemIdentifier>>, SearchEmbeddingsQueryHandler>();
        services.AddSingleton<ICommandHandler<UpdatePosterThumbnailCommand>, UpdatePosterThumbnailCommandHandler>();

        // Sets up the shared job-processing infrastructure. The per-job-type processors are
        // attached further down.
        services
            .AddJobProcessing();

        // Builds a fresh settings snapshot for every ScanJob. It reads ISettings from the
        // container, not the method's settings argument. The count table is copied with a
        // collection spread, so the job keeps the offset, size and counts it started with even if
        // settings change while it runs.
        services.AddTransient(serviceProvider => new ScanJobFactory((storageRoot, storageId, platformPath, jobIdentifierDependencies) =>
        {
            var settings = serviceProvider.GetRequiredService<ISettings>();
            var settingsSnapshot = new SettingsSnapshot(
                settings.GeneralSettingsThumbnailOffset,
                settings.GeneralSettingsThumbnailSize,
                [.. settings.GeneralSettingsThumbnailCountTable]);
            return new ScanJob(
                serviceProvider.GetRequiredService<IHermesService>(),
                serviceProvider.GetRequiredService<IItemRepository>(),
                serviceProvider.GetRequiredService<IPostHogService>(),
                serviceProvider.GetRequiredService<ILogger<ScanJob>>(),
                storageRoot,
                storageId,
                platformPath,
                settingsSnapshot,
                jobIdentifierDependencies);
        }));
        // Unlike ScanJob, this factory takes its settings snapshot from the caller instead of
        // building one. Two jobs built with the same snapshot therefore see identical thumbnail
        // settings.
        services.AddTransient(serviceProvider => new AddOrUpdateItemsJobFactory((storageRoot, storageId, discoveredItemModels, settingsSnapshot, jobIdentifierDependencies) =>
        {
            return new AddOrUpdateItemsJob(
                serviceProvider.GetRequiredService<IItemRepository>(),
                serviceProvider.GetRequiredService<ILogger<AddOrUpdateItemsJob>>(),
                storageRoot,
                storageId,
                discoveredItemModels,
                settingsSnapshot,
                jobIdentifierDependencies);
        }));

        // MetadataJob uses the keyed IMetadataFieldValueRepository registered under
        // MetadataFieldValueRepositoryKey.Default. It is the only job factory here that takes
        // neither a settings snapshot nor jobIdentifierDependencies.
        services.AddTransient(serviceProvider => new MetadataJobFactory((storageId, itemId, itemIdentifier, platformPath) =>
        {
            return new MetadataJob(
                serviceProvider.GetRequiredKeyedService<IMetadataFieldValueRepository>(MetadataFieldValueRepositoryKey.Default),
                serviceProvider.GetRequiredService<IItemRepository>(),
                serviceProvider.GetRequiredService<IHermesService>(),
                serviceProvider.GetRequiredService<ILogger<MetadataJob>>(),
                storageId,
                itemId,
                itemIdentifier,
                platformPath);
        }));
        // GenerateThumbnailsJob receives both the snapshot and posterThumbnailIndex from the
        // caller. It also uses the same keyed Default metadata repository as MetadataJob.
        services.AddTransient(serviceProvider => new GenerateThumbnailsJobFactory((storageId, itemId, itemIdentifier, platformPath, settingsSnapshot, posterThumbnailIndex, jobIdentifierDependencies) =>
        {
            return new GenerateThumbnailsJob(
                serviceProvider.GetRequiredService<IHermesService>(),
                serviceProvider.GetRequiredService<IItemRepository>(),
                serviceProvider.GetRequiredKeyedService<IMetadataFieldValueRepository>(MetadataFieldValueRepositoryKey.Default),
                serviceProvider.GetRequiredService<ILogger<GenerateThumbnailsJob>>(),
                storageId,
                itemId,
                itemIdentifier,
                platformPath,
                settingsSnapshot,
                posterThumbnailIndex,
                jobIdentifierDependencies);
        }));
        // The poster-thumbnail job takes offset and size as two separate values rather than a
        // whole snapshot. It never sees the thumbnail count table.
        services.AddTransient(serviceProvider => new GeneratePosterThumbnailJobFactory((storageId, itemId, itemIdentifier, platformPath, thumbnailOffset, thumbnailSize, jobIdentifierDependencies) =>
        {
            return new GeneratePosterThumbnailJob(
                serviceProvider.GetRequiredService<IHermesService>(),
                serviceProvider.GetRequiredService<IItemRepository>(),
                serviceProvider.GetRequiredService<ILogger<GeneratePosterThumbnailJob>>(),
                storageId,
                itemId,
                itemIdentifier,
                platformPath,
                thumbnailOffset,
                thumbnailSize,
                jobIdentifierDependencies);
        }));
        // HashingJob is handed whole storage and item models rather than ids. It also gets
        // IStorageService alongside the hashing service.
        services.AddTransient(serviceProvider => new HashingJobFactory((storageModel, itemModel) => new HashingJob(
            serviceProvider.GetRequiredService<IHashingService>(),
            serviceProvider.GetRequiredService<IItemRepository>(),
            serviceProvider.GetRequiredService<IStorageService>(),
            serviceProvider.GetRequiredService<ILogger<HashingJob>>(),
            storageModel,
            itemModel)));

        // Both are singletons, so the container shares one attention-weight strategy and one
        // EmbeddingPooler, which every ImageEmbeddingJob reuses. EmbeddingPooler is registered by
        // its concrete type, matching how the job factory below resolves it.
        services.AddSingleton<IAttentionWeightStrategy, L2NormAttentionWeightStrategy>();
        services.AddSingleton<EmbeddingPooler>();
        // ImageEmbeddingJob takes a collection of storage ids for one item. It uses the embedding
        // model through the shared SharedResource wrapper rather than holding a model instance of
        // its own.
        services.AddTransient(serviceProvider => new ImageEmbeddingJobFactory((storageIds, itemId, itemIdentifier, jobIdentifierDependencies) => new ImageEmbeddingJob(
            serviceProvider.GetRequiredService<SharedResource<IImageTextEmbeddingModel>>(),
            serviceProvider.GetRequiredService<IEmbeddingRepository>(),
            serviceProvider.GetRequiredService<IItemRepository>(),
            serviceProvider.GetRequiredService<EmbeddingPooler>(),
            serviceProvider.GetRequiredService<ILogger<ImageEmbeddingJob>>(),
            storageIds,
            itemId,
            itemIdentifier,
            jobIdentifierDependencies)));
        // The delegate takes no arguments, so every DownloadSigLip2ModelJob is built purely from
        // container services. That includes the notification bus and the SigLip2-keyed download
        // info.
        services.AddTransient(serviceProvider => new DownloadSigLip2ModelJobFactory(() => new DownloadSigLip2ModelJob(
            serviceProvider.GetRequiredService<IFileDownloader>(),
            serviceProvider.GetRequiredService<INotificationBus>(),
            serviceProvider.GetRequiredKeyedService<IRequiredDownloadInfo>(RequiredDownloadInfoKey.SigLip2),
            serviceProvider.GetRequiredService<ILogger<DownloadSigLip2ModelJob>>())));
        // SigLip2Embeddings is supplied as a factory delegate over the three SigLip2 file paths,
        // not as a ready instance, so no model files are opened when this is registered. As a
        // singleton, this single SharedResource is the one every ImageEmbeddingJob receives.
        services.AddSingleton(serviceProvider => new SharedResource<IImageTextEmbeddingModel>(
            () => new SigLip2Embeddings(SigLip2.VisionFilePath, SigLip2.TextFilePath, SigLip2.TokenizerFilePath),
            TimeSpan.FromMinutes(30),
            serviceProvider.GetRequiredService<ILogger<SharedResource<IImageTextEmbeddingModel>>>()));

        // Scan, add-or-update, hashing, embedding and download jobs are registered with a fixed 1.
        // The three Hermes-based job types take their values from the settings argument, read once
        // here, so changing those settings later does not affect an already-built container.
        services
            .AddJobProcessorFor<ScanJob>(1)
            .AddJobProcessorFor<AddOrUpdateItemsJob>(1)
            .AddJobProcessorFor<GeneratePosterThumbnailJob>(settings.HermesGeneratePosterThumbnailJobConcurrency)
            .AddJobProcessorFor<GenerateThumbnailsJob>(settings.HermesGenerateThumbnailsJobConcurrency)
            .AddJobProcessorFor<MetadataJob>(settings.HermesMetadataJobConcurrency)
            .AddJobProcessorFor<HashingJob>(1)
            .AddJobProcessorFor<ImageEmbeddingJob>(1)
            .AddJobProcessorFor<DownloadSigLip2ModelJob>(1);

        // Adds the PostHog services. ScanJob resolves IPostHogService each time the scan factory
        // builds a job.
        services.AddPostHog();

        // Returns the same collection so the caller can keep chaining registrations.
        return services;
    }
}
