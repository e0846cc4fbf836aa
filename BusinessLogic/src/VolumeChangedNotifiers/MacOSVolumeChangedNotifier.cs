/*
 * Turns macOS workspace mount and unmount notifications into VolumeMountedNotification and
 * VolumeUnmountedNotification messages on the notification bus. Initialize registers two observers
 * with the shared workspace notification center and keeps their tokens. Deinitialize removes and
 * disposes them, after which Initialize can register again. Each callback extracts the volume path
 * and publishes only when one is found.
 */
using AppKit;
using BusinessLogic.Interfaces;
using BusinessLogic.Notifications.Volumes;
using Domain.Models;
using Foundation;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.VolumeChangedNotifiers;

internal sealed class MacOSVolumeChangedNotifier : IVolumeChangedNotifier
{
    private readonly INotificationBus _notificationBus;
    private readonly List<NSObject> _observers;

    public MacOSVolumeChangedNotifier(INotificationBus notificationBus)
    {
        _notificationBus = notificationBus;
        _observers = new List<NSObject>();
    }

    public void Initialize()
    {
        // A non-empty list means observers are already registered, so repeated calls do nothing
        // instead of adding duplicate observers that would publish each event twice.
        if (_observers.Count > 0)
        {
            return;
        }

        var notificationCenter = NSWorkspace.SharedWorkspace.NotificationCenter;

        // https://learn.microsoft.com/en-us/dotnet/api/appkit.nsworkspace.didmountnotification?view=xamarin-macios-sdk-15#appkit-nsworkspace-didmountnotification
        var mountObserver = notificationCenter.AddObserver(NSWorkspace.DidMountNotification, notification =>
        {
            OnVolumeChanged(notification, storageRoot => new VolumeMountedNotification(storageRoot));
        });
        _observers.Add(mountObserver);

        var unmountObserver = notificationCenter.AddObserver(NSWorkspace.DidUnmountNotification, notification =>
        {
            OnVolumeChanged(notification, storageRoot => new VolumeUnmountedNotification(storageRoot));
        });
        _observers.Add(unmountObserver);
    }

    public void Deinitialize()
    {
        var notificationCenter = NSWorkspace.SharedWorkspace.NotificationCenter;
        foreach (var observer in _observers)
        {
            notificationCenter.RemoveObserver(observer);
            observer.Dispose();
        }

        // Emptying the list lets a later Initialize pass its guard and register fresh observers.
        _observers.Clear();
    }

    /// <summary>
    /// The observer callbacks call this without awaiting, so they do not wait for publishing to
    /// finish. The factory decides whether a mounted or unmounted notification is built.
    /// </summary>
    private async void OnVolumeChanged(NSNotification notification, Func<StorageRoot, VolumeChangedNotification> createNotification)
    {
        if (TryGetStorageRoot(notification) is not Some<StorageRoot>(var storageRoot))
        {
            return;
        }

        await _notificationBus.PublishAsync(createNotification(storageRoot));
    }

    private static Option<StorageRoot> TryGetStorageRoot(NSNotification notification)
    {
        // A missing UserInfo, a value that is not an NSUrl, or a URL without a path all yield
        // None, and then nothing is published.
        if (notification.UserInfo?[new NSString("NSWorkspaceVolumeURLKey")] is not NSUrl nsUrl ||
            nsUrl.Path is not {} path)
        {
            return Option.None<StorageRoot>();
        }

        return Option.Some(new StorageRoot(path));
    }
}
