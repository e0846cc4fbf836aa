/*
 * Wraps a CollectionViewModel in a ValueChangedMessage so that recipients learn which collection
 * was removed.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using UI.ViewModels;

namespace UI.Messages.Sidebar;

public sealed class CollectionItemRemovedMessage : ValueChangedMessage<CollectionViewModel>
{
    public CollectionItemRemovedMessage(CollectionViewModel value) : base(value)
    {
    }
}
