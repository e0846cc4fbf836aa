/*
 * Parameterless query that asks for the collections as CollectionModel items.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Collections;

public sealed record GetAllCollectionsQuery : IQuery<IEnumerable<CollectionModel>>;
