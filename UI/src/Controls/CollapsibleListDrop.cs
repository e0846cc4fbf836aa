/*
 * Carries a drop's target object and the list of dropped item IDs.
 */
using Domain.Models;
using System.Collections.Generic;

namespace UI.Controls;

public sealed record CollapsibleListDrop(object? Target, IReadOnlyList<ItemId> ItemIds);
