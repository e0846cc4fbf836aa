using CommunityToolkit.Mvvm.Messaging.Messages;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.ViewModels;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp.Models;

namespace UI.Messages.Sidebar;

/// <summary>
/// Sent when a <see cref="CollectionViewModel"/> is selected on the sidebar.
/// </summary>
public class SelectedCollectionItemChangedMessage : ValueChangedMessage<CollectionViewModel>
{
    /// <inheritdoc cref="ValueChangedMessage{T}.ValueChangedMessage(T)"/>
    public SelectedCollectionItemChangedMessage(CollectionViewModel value) : base(value) { }
}

/// <summary>
/// Sent when a <see cref="MediaFilterViewModel"/> is selected on the sidebar.
/// </summary>
public class SelectedMediaFilterChangedMessage : ValueChangedMessage<MediaFilterViewModel>
{
    /// <inheritdoc cref="ValueChangedMessage{T}.ValueChangedMessage(T)"/>
    public SelectedMediaFilterChangedMessage(MediaFilterViewModel value) : base(value) { }
}

/// <summary>
/// Sent when a <see cref="ISidebarListItem"/> is selected on the sidebar.
/// </summary>
public class SelectedSidebarListItemChangedMessage : ValueChangedMessage<ISidebarListItem>
{
    // WebApp item that should be revealed once the destination view materializes. Optional; set by
    // callers that navigate to a sidebar item AND want a specific child highlighted on arrival.
    public WebAppItemIdentifier? RevealTarget { get; }

    /// <inheritdoc cref="ValueChangedMessage{T}.ValueChangedMessage(T)"/>
    public SelectedSidebarListItemChangedMessage(ISidebarListItem value, WebAppItemIdentifier? revealTarget = null) : base(value)
    {
        // Null leaves the selection change as a plain navigation; receivers reveal nothing on
        // arrival.
        RevealTarget = revealTarget;
    }
}

/// <summary>
/// Sent when a <see cref="StorageViewModel"/> is selected on the sidebar.
/// </summary>
public class SelectedStorageChangedMessage : ValueChangedMessage<StorageViewModel>
{
    // Optional WebApp item revealed on the new view, matching
    // SelectedSidebarListItemChangedMessage's behavior. Null = no reveal.
    public WebAppItemIdentifier? RevealTarget { get; }

    /// <inheritdoc cref="ValueChangedMessage{T}.ValueChangedMessage(T)"/>
    public SelectedStorageChangedMessage(StorageViewModel value, WebAppItemIdentifier? revealTarget = null) : base(value)
    {
        // Null means no reveal, so callers that only switch storage can omit the argument and the
        // message behaves like a plain value change.
        RevealTarget = revealTarget;
    }
}

/// <summary>
/// Sent when a utility <see cref="MediaFilterViewModel"/> is selected on the sidebar.
/// </summary>
public sealed class SelectedUtilityChangedMessage(MediaFilterViewModel value) : ValueChangedMessage<MediaFilterViewModel>(value);

/// <summary>
/// Asks for the <see cref="StorageViewModel"/> matching a storage id, or <see cref="Option{T}.None"/>
/// when no live one exists.
/// </summary>
public sealed class StorageByIdRequestMessage(StorageId storageId) : RequestMessage<Option<StorageViewModel>>
{
    /// <summary>The storage to look up.</summary>
    public StorageId StorageId { get; } = storageId;
}
