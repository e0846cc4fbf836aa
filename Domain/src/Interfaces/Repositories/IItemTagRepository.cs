/*
 * Declares reading, adding or updating, and deleting tags, with every method scoped to a single
 * ItemId under its DataAccessSettings.
 */
using Domain.Models;

namespace Domain.Interfaces.Repositories
{
    public interface IItemTagRepository
    {
        Task<IEnumerable<ItemTagModel>> AddOrUpdateItemTagsAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            IEnumerable<ItemTagModel> itemTagModels,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Deletion takes the tag models to remove rather than a list of ids.
        /// </summary>
        Task DeleteItemTagsAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            IEnumerable<ItemTagModel> itemTagModels,
            CancellationToken cancellationToken = default);

        Task<IEnumerable<ItemTagModel>> GetItemTagsAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            CancellationToken cancellationToken = default);
    }
}
