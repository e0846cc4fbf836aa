/*
 * Records one item's file on one storage: keys, stored path, file dates, state, size, optional
 * checksum, and navigations to both parents.
 */
using Domain.Models;
using Domain.Types;

namespace DataAccess.Entities;

public class StorageItem
{
    public StorageId StorageId { get; set; }
    public ItemId ItemId { get; set; }
    /// <summary>
    /// Together with StorageId, this identifies the row during merges.
    /// </summary>
    public required NormalizedPath Path { get; set; }
    public Checksum? Checksum { get; set; }
    public DateTime CreationDate { get; set; }
    public DateTime ModificationDate { get; set; }
    public FileState FileState { get; set; }
    public long FileSize { get; set; }

    public Storage Storage { get; set; }
    /// <summary>
    /// The mapping code sets this navigation as well as ItemId, so a new row links to an item that
    /// has no key yet.
    /// </summary>
    public Item Item { get; set; }
}
