/*
 * Carries the StorageViewModel whose properties changed; unlike the sidebar messages, this class
 * is not sealed, so it can be subclassed.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using UI.ViewModels;

namespace UI.Messages.Storages;

public class StoragePropertiesChangedMessage : ValueChangedMessage<StorageViewModel>
{
    public StoragePropertiesChangedMessage(StorageViewModel value) : base(value)
    {
    }
}
