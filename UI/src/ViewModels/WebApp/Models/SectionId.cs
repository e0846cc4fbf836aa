using Domain.Models;

namespace UI.ViewModels.WebApp.Models;

/// <summary>
/// Identifies a section of the web view, e.g. "storage:3", "collection:5" or "mediaFilter:allItems".
/// </summary>
public record SectionId(string Value)
{
    public static SectionId FromStorage(StorageId storageId) => new($"storage:{storageId.Value}");

    public static SectionId FromCollection(CollectionId collectionId) => new($"collection:{collectionId.Value}");

    public override string ToString() => Value;
}
