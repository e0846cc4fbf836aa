using System.Security.Cryptography;
using System.Text;
using Domain.Models;

namespace UI.ViewModels.WebApp.Models;

/// <summary>
/// Identifies one (item, storage, path) row in the web view. The same row always gets the same
/// identifier, because the store and the page look items up by it.
/// </summary>
public record WebAppItemIdentifier(Guid Value)
{
    public static WebAppItemIdentifier New(ItemId itemId, StorageId storageId, NormalizedPath normalizedItemPath)
        => new(NameBasedGuid($"{itemId.Value}|{storageId.Value}|{normalizedItemPath.Value}"));

    public override string ToString() => Value.ToString();

    /// <summary>
    /// A name-based (version 3) GUID: equal names give equal GUIDs.
    /// </summary>
    internal static Guid NameBasedGuid(string name)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(name));
        hash[6] = (byte)((hash[6] & 0x0F) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash, bigEndian: true);
    }
}
