/*
 * Converts the directory parser's asset type into the domain's own AssetType by matching each
 * case, so other code can stay off the external enum.
 */
using Domain.Types;

namespace Domain.Helpers;

public static class AssetTypeHelper
{
    public static AssetType ToAssetType(this FenleNex.Win.SharedDependencies.HermesController.DirectoryParser.AssetType assetType)
    {
        // Image becomes FRAME, and any value not listed, including new parser values, falls to
        // UKNOWN.
        return assetType switch
        {
            FenleNex.Win.SharedDependencies.HermesController.DirectoryParser.AssetType.AV => AssetType.AV,
            FenleNex.Win.SharedDependencies.HermesController.DirectoryParser.AssetType.Image => AssetType.FRAME,
            FenleNex.Win.SharedDependencies.HermesController.DirectoryParser.AssetType.Audio => AssetType.AUDIO,
            _ => AssetType.UKNOWN,
        };
    }
}
