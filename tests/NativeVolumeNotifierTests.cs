using BusinessLogic.Features.Storages;
using BusinessLogic.Interfaces;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests;

/// <summary>
/// The program's WindowsVolumeChangedNotifier over the System.Management stand-in (stubs/Management), which watches
/// the Linux mount table: mounting a volume that carries a storage's marker takes the storage online,
/// unmounting it takes it offline. Where mounting is refused, the mount table is a file the test edits.
/// </summary>
[Collection(BusinessLogicCollection.Name)]
public sealed class NativeVolumeNotifierTests(BusinessLogicHost host)
{
    [Fact]
    public async Task Mounting_a_volume_takes_its_storage_online_and_unmounting_offline()
    {
        var volume = Directory.CreateTempSubdirectory("volume-").FullName;
        var mountPoint = Directory.CreateTempSubdirectory("mount-").FullName;
        var identifier = new StorageIdentifier(Guid.NewGuid().ToString());
        await host.Services.GetRequiredService<IEnabledFileService>().WriteAsync(new StorageRoot(volume), new EnabledFileData(identifier));
        await host.Services.GetRequiredService<IStorageRepository>().AddStorageAsync(AppInfo.GetDataAccessSettings(),
            new StorageModel(StorageId.Default, identifier, "VOLUME", "VOLUME"));

        var table = volume + ".mounts";
        var canMount = TryRun("mount", "--bind", volume, mountPoint) && TryRun("umount", mountPoint);
        if (!canMount)
        {
            File.Copy("/proc/self/mounts", table);
            Environment.SetEnvironmentVariable("MANAGEMENT_MOUNT_TABLE", table);
        }
        void SetMounted(bool mounted)
        {
            if (canMount && mounted)
                BusinessLogicHost.Exec("mount", "--bind", volume, mountPoint);
            else if (canMount)
                BusinessLogicHost.Exec("umount", mountPoint);
            else
            {
                // Replaced in one rename, so a poll never reads half a table.
                var lines = File.ReadLines("/proc/self/mounts").Concat(mounted ? [$"volume {volume} tmpfs rw 0 0"] : []);
                File.WriteAllLines(table + ".new", lines);
                File.Move(table + ".new", table, true);
            }
        }

        // The program's notifier, started by InitializeCommand, polls the mount table every five seconds.
        try
        {
            var state = () => host.Ask<GetStorageStateCommand, bool>(new GetStorageStateCommand(identifier)).Result;
            Assert.False(state());
            SetMounted(true);
            await BusinessLogicJobsTests.Until(state);
            SetMounted(false);
            await BusinessLogicJobsTests.Until(() => !state());
        }
        finally
        {
            Environment.SetEnvironmentVariable("MANAGEMENT_MOUNT_TABLE", null);
            if (canMount) TryRun("umount", mountPoint);
        }
    }

    private static bool TryRun(string file, params string[] args)
    {
        try { BusinessLogicHost.Exec(file, args); return true; }
        catch (Exception) { return false; }
    }
}
