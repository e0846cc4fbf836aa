using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;

namespace BusinessLogic.Notifications.Items;

/// <summary>
///     Notification that is published when an ItemReset is executed.
/// </summary>
/// <param name="Items">The IReadOnlyCollection of items that were reset.</param>
public sealed record ItemResetNotification(
    IReadOnlyCollection<ItemModel> Items) : INotification;
