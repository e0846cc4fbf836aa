namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon;

/// <summary>
/// The release channel of the running build.
/// </summary>
public enum RibbonReleaseType
{
    /// <summary>
    /// Alpha builds; the enum order matches RibbonState, whose first two members share these names.
    /// </summary>
    ALPHA,
    BETA,
    RELEASE,
}
