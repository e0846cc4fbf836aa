/*
 * Converts location entities to models and back. ToEntity leaves Id unset and omits the Storage
 * navigation, linking only through StorageId.
 */
using DataAccess.Entities;
using Domain.Models;

namespace DataAccess.Mappings;

public static class LocationMappingExtensions
{
    public static LocationModel ToModel(this Location locationEntity)
    {
        var id = locationEntity.Id;
        var storageId = locationEntity.StorageId;
        var path = locationEntity.LocationPath;

        return new LocationModel(id, storageId, path);
    }

    public static Location ToEntity(this LocationModel locationModel) =>
        new()
        {
            StorageId = locationModel.StorageId,
            LocationPath = locationModel.LocationPath
        };

    /// <summary>
    /// This helper has no null guard, unlike most ToModels helpers here, so a null source makes
    /// Select throw.
    /// </summary>
    public static IEnumerable<LocationModel> ToModels(
        this IEnumerable<Location> locationEntities) =>
            locationEntities.Select(
                locationEntity => locationEntity.ToModel());
}
