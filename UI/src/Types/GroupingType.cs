/*
 * Grouping modes for items: none, or grouped by path.
 */
namespace UI.Types
{
    public enum GroupingType
    {
        NONE,
        BY_PATH,
    }
}
