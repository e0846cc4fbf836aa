/*
 * Carries a storage identifier plus its root when it became ready, or None when it stopped.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Notifications.Storages;

public record StorageStateChangedNotification(StorageIdentifier StorageIdentifier, Option<StorageRoot> StorageRoot)
    : INotification;
