/*
 * Persistence entity for a file asset, holding a stored integer type, a file name and size, an
 * optional checksum, and the items linked to it.
 */
using Domain.Models;
using System.Collections.Generic;

namespace DataAccess.Entities;

public class Asset
{
    public AssetId Id { get; set; }
    public required int Type { get; set; }
    public required string FileName { get; set; }
    public required long FileSize { get; set; }
    public Checksum? Checksum { get; set; }
    public virtual ICollection<Item> Items { get; set; }
}
