/*
 * State of a stored file; OK is zero, the default value.
 */
namespace Domain.Types
{
    public enum FileState
    {
        OK,
        MISSING,
        CORRUPT
    }
}
