/*
 * Mount event; Root is passed on as the base StorageRoot.
 */
using Domain.Models;

namespace BusinessLogic.Notifications.Volumes;

internal sealed record VolumeMountedNotification(StorageRoot Root) : VolumeChangedNotification(Root);
