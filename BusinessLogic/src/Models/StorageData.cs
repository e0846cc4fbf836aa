using FenleNex.Win.SharedDependencies.Utilities.Option;
using Domain.Models;

namespace BusinessLogic.Models;

/// <summary>
///     Represents a storage data record containing the enabled file data and a ready state.
/// </summary>
/// <param name="EnabledFileData">The enabled file data, if any.</param>
/// <param name="IsReady">Whether the storage is ready.</param>
internal sealed record StorageData(
    Option<EnabledFileData> EnabledFileData,
    bool IsReady);
