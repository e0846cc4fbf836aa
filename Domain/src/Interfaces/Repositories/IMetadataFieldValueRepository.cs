/*
 * Declares reading and writing the metadata field values of one item, each call naming the ItemId
 * and DataAccessSettings it works on.
 */
using Domain.Models;
using Domain.Types;

namespace Domain.Interfaces.Repositories
{
    public interface IMetadataFieldValueRepository
    {
        Task<IReadOnlyCollection<MetadataFieldValueModel>> GetMetadataFieldValuesAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            CancellationToken cancellationToken = default);

        Task<IEnumerable<MetadataFieldValueModel>> AddOrUpdateMetadataFieldValuesAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            IEnumerable<MetadataFieldValueModel> metadataFieldValueModels,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Deletion takes MetadataFieldModel values rather than the MetadataFieldValueModel values
        /// the other two methods use.
        /// </summary>
        Task DeleteMetadataFieldValuesForMetadataFieldsAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            IEnumerable<MetadataFieldModel> metadataFieldModels,
            CancellationToken cancellationToken = default);
    }
}
