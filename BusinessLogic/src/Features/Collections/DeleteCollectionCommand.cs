/*
 * Request to delete the collection with the given id; it returns no result.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Collections;

public sealed record DeleteCollectionCommand(CollectionId CollectionId) : ICommand;
