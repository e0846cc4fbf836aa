/*
 * Request to add the given item ids to one collection, answered with a CollectionModel.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Collections;

public sealed record AddItemsToCollectionCommand(CollectionId CollectionId, IEnumerable<ItemId> ItemIds) : ICommand<CollectionModel>;
