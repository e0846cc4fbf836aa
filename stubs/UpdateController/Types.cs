// Stand-in for the maker's update library, which cannot be had: only the members the project calls.
namespace FenleNex.Win.SharedDependencies.UpdateController.Types;

public enum ReleaseTypeEnum
{
    PRODUCTION,
    ALPHA,
    BETA,
}

/// <summary>The stages the update dialog shows.</summary>
public enum UpdateState
{
    Checking,
    UpdateAvailable,
    Downloading,
    Installing,
    ErrorMessage,
    VersionUpToDate,
}
