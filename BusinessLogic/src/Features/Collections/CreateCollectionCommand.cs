/*
 * Request to create a collection with the given name, answered with its model.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Collections;

public sealed record CreateCollectionCommand(string Name) : ICommand<CollectionModel>;
