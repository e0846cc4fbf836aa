/*
 * Immutable sort settings whose defaults are: not all items, sorted by name, ascending, with no
 * explicit sort.
 */
using UI.ViewModels;

namespace UI.Models.Toolbar;

public sealed record ClipViewerSortState(bool IsAllItems = false, ClipViewerSortKey Key = ClipViewerSortKey.Name, bool IsDescending = false, bool HasExplicitSort = false);
