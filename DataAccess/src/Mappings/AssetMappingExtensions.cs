using DataAccess.Entities;
using Domain.Models;
using Domain.Types;

namespace DataAccess.Mappings;

public static class AssetMappingExtensions
{
    /// <summary>
    /// Type is cast straight from the stored int; Checksum may be null.
    /// </summary>
    public static AssetModel ToModel(this Asset assetEntity) =>
        new(assetEntity.Id,
            (AssetType)assetEntity.Type,
            assetEntity.FileName,
            assetEntity.FileSize,
            assetEntity.Checksum);

    /// <summary>
    /// Id is omitted, so the result is always inserted as a new asset.
    /// </summary>
    public static Asset ToEntity(this AssetModel assetModel) =>
        new()
        {
            Type = (int)assetModel.Type,
            FileName = assetModel.FileName,
            FileSize = assetModel.FileSize,
            Checksum = assetModel.Checksum
        };

    /// <summary>
    /// A null source yields an empty sequence.
    /// </summary>
    public static IEnumerable<AssetModel> ToModels(
        this IEnumerable<Asset>? assetEntities) =>
            assetEntities?.Select(assetEntity => assetEntity.ToModel())
                ?? [];

    /// <summary>
    /// A null source yields an empty sequence.
    /// </summary>
    public static IEnumerable<Asset> ToEntities(
        this IEnumerable<AssetModel>? assetModels) =>
            assetModels?.Select(assetModel => assetModel.ToEntity())
                ?? [];
}
