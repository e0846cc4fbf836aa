/*
 * Two-valued key: Default has value 0 and Custom has value 1.
 */
namespace DataAccess.Repositories;

public enum MetadataFieldValueRepositoryKey
{
    Default,
    Custom
}
