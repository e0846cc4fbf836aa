/*
 * Command pairing an item id with tag models to add or update.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Tags;

public sealed record AddOrUpdateItemTagsCommand(ItemId ItemId, IEnumerable<ItemTagModel> ItemTags) : ICommand<IEnumerable<ItemTagModel>>;
