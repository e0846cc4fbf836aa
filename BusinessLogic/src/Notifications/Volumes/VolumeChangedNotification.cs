/*
 * Abstract base letting one handler receive mount and unmount events alike.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;

namespace BusinessLogic.Notifications.Volumes;

internal abstract record VolumeChangedNotification(StorageRoot StorageRoot) : INotification;
