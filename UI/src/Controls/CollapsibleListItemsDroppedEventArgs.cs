/*
 * Routed event arguments that report which items were dropped onto which target item to handlers
 * along the event route.
 */
using Avalonia.Interactivity;
using Domain.Models;
using System.Collections.Generic;

namespace UI.Controls;

public class CollapsibleListItemsDroppedEventArgs : RoutedEventArgs
{
	/// <summary>
	/// The routed event is passed to the base class, so a single argument type can serve whichever
	/// event is raised.
	/// </summary>
	public CollapsibleListItemsDroppedEventArgs(RoutedEvent routedEvent, object? targetItem, IReadOnlyList<ItemId> itemIds) : base(routedEvent)
	{
		TargetItem = targetItem;
		ItemIds = itemIds;
	}

	public object? TargetItem { get; }

	public IReadOnlyList<ItemId> ItemIds { get; }
}
