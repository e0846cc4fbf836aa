/*
 * Command naming, by id, the item the repository should unhide.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Items;

public sealed record UnhideItemCommand(ItemId ItemId) : ICommand;
