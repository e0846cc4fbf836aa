/*
 * Command naming an item and the tag models to remove from it.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Tags;

public sealed record DeleteItemTagsCommand(ItemId ItemId, IEnumerable<ItemTagModel> ItemTags) : ICommand;
