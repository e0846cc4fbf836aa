/*
 * Selects the data-access backend; SQLITE is its only member.
 */
namespace Domain.Types
{
    public enum DataAccessType
    {
        SQLITE
    }
}
