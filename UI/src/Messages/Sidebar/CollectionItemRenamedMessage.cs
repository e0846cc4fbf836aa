/*
 * Wraps a CollectionViewModel in a ValueChangedMessage so that recipients learn which collection
 * was renamed.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using UI.ViewModels;

namespace UI.Messages.Sidebar;

public sealed class CollectionItemRenamedMessage : ValueChangedMessage<CollectionViewModel>
{
    public CollectionItemRenamedMessage(CollectionViewModel value) : base(value)
    {
    }
}
