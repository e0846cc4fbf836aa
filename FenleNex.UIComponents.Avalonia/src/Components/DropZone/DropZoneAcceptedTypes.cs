namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.DropZone;

/// <summary>
/// Defines the types of content accepted by a <see cref="DropZone"/>.
/// </summary>
public enum DropZoneAcceptedTypes
{
    /// <summary>Any file or folder is accepted.</summary>
    All,

    /// <summary>Only logical disk roots (e.g. <c>C:\</c>) are accepted.</summary>
    Disks,

    /// <summary>Only files matching the specified extensions are accepted.</summary>
    Extensions,
}
