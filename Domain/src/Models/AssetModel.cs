/*
 * An immutable asset record whose checksum is optional and defaults to null.
 */
using Domain.Types;

namespace Domain.Models;

public record AssetModel(
   AssetId Id,
   AssetType Type,
   string FileName,
   long FileSize,
   Checksum? Checksum = null);
