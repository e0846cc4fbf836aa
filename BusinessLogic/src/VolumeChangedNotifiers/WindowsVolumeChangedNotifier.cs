/*
 * Watches WMI for Win32_LogicalDisk instances being created or deleted, and publishes a mounted or
 * unmounted notification for each on the notification bus. Initialize starts a single watcher, and
 * Deinitialize stops and disposes it; a repeated call to either one returns without doing
 * anything. The query polls every 5 seconds, so a notification can arrive up to that long after
 * the change.
 */
using BusinessLogic.Interfaces;
using BusinessLogic.Notifications.Volumes;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using System.Management;

namespace BusinessLogic.VolumeChangedNotifiers;

internal sealed class WindowsVolumeChangedNotifier : IVolumeChangedNotifier
{
	private readonly INotificationBus _notificationBus;

	private ManagementEventWatcher? _watcher;

	public WindowsVolumeChangedNotifier(INotificationBus notificationBus)
	{
		_notificationBus = notificationBus;
	}

	public void Initialize()
	{
		if (_watcher is not null)
		{
			return;
		}

		_watcher = new ManagementEventWatcher("SELECT * FROM __InstanceOperationEvent WITHIN 5 WHERE TargetInstance ISA 'Win32_LogicalDisk'");
		_watcher.EventArrived += OnVolumeChanged;
		_watcher.Start();
	}

	public void Deinitialize()
	{
		if (_watcher is null)
		{
			return;
		}

		_watcher.EventArrived -= OnVolumeChanged;

		_watcher.Stop();
		_watcher.Dispose();

		// Clearing the field lets a later Initialize create a fresh watcher.
		_watcher = null;
	}

	private async void OnVolumeChanged(object sender, EventArrivedEventArgs eventArgs)
	{
		if (eventArgs.NewEvent["TargetInstance"] is not ManagementBaseObject targetInstance ||
			targetInstance["Name"] is not string name)
		{
			return;
		}

		// __InstanceModificationEvent, which __InstanceOperationEvent also matches, maps to null
		// and is ignored.
		Func<StorageRoot, VolumeChangedNotification>? notificationFactory = eventArgs.NewEvent.ClassPath.ClassName switch
		{
			"__InstanceCreationEvent" => storageRoot => new VolumeMountedNotification(storageRoot),
			"__InstanceDeletionEvent" => storageRoot => new VolumeUnmountedNotification(storageRoot),
			_ => null
		};

		if (notificationFactory is null)
		{
			return;
		}

		// The root is taken as StorageService lists drives, so "E:" and "E:\" both become "E:\" (on
		// Linux a mount point stays as it is).
		await _notificationBus.PublishAsync(notificationFactory(new StorageRoot(new DriveInfo(name).RootDirectory.FullName)));
	}
}
