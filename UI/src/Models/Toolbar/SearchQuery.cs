/*
 * Search input made of free text plus a read-only list of metadata field pills.
 */
namespace UI.Models.Toolbar;

public record SearchQuery(string Text, IReadOnlyList<SearchPill> SearchPills);
