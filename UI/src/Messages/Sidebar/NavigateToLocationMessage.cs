/*
 * Pairs a storage identifier with an item identifier to name a navigation target.
 */
using Domain.Models;
using UI.ViewModels.WebApp.Models;

namespace UI.Messages.Sidebar;

public record NavigateToLocationMessage(StorageId StorageId, WebAppItemIdentifier ItemIdentifier);
