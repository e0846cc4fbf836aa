/*
 * Command carrying items to save; its handler returns the repository's result.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using System.Collections.Generic;

namespace BusinessLogic.Features.Items;

public sealed record UpdateItemsCommand(IEnumerable<ItemModel> Items) : ICommand<IEnumerable<ItemModel>>;
