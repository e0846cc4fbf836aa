/*
 * Bundles the thumbnail offset, size and count mapping table into one immutable record.
 */
using System.Collections.Generic;
using Domain.Models;

namespace BusinessLogic.Jobs {

public sealed record SettingsSnapshot(
   int ThumbnailOffset,
   int ThumbnailSize,
   IReadOnlyList<ThumbnailCountMapping> ThumbnailCountTable);
}
