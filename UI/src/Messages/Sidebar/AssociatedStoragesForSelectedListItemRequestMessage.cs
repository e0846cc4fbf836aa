/*
 * Request message that a recipient answers with the storages associated with the selected list
 * item.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Collections.Generic;
using UI.ViewModels;

namespace UI.Messages.Sidebar;

public sealed class AssociatedStoragesForSelectedListItemRequestMessage : RequestMessage<IReadOnlyCollection<StorageViewModel>>;
