/*
 * Represents one collection entry in the sidebar, holding an editable name, its item IDs and
 * selection, editing and loading flags, while persistence is delegated to the callbacks passed
 * into the constructor. Renaming runs StartEdit, then ConfirmEditAsync or CancelEdit, with
 * _confirmedName kept as the last accepted name to revert to. Export is enabled only once the
 * collection has an Id and items and is neither editing nor loading, so AssignId, SetItemIds and
 * the IsEditing and IsLoading setters each re-evaluate the export command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Domain.Models;
using UI.Messages.Sidebar;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels;

public partial class CollectionViewModel(
    CollectionId? id,
    string name,
    bool startEditing,
    Action<CollectionViewModel> removeSelf,
    Func<CollectionViewModel, string, Task<bool>> confirmNameAsync,
    Func<CollectionViewModel, Task> deleteAsync,
    Func<CollectionViewModel, Task> exportPdfReportAsync) : ViewModelBase, ISidebarListItem
{
    private readonly Action<CollectionViewModel> removeSelf = removeSelf;
    private readonly Func<CollectionViewModel, string, Task<bool>> confirmNameAsync = confirmNameAsync;
    private readonly Func<CollectionViewModel, Task> deleteAsync = deleteAsync;
    private readonly Func<CollectionViewModel, Task> exportPdfReportAsync = exportPdfReportAsync;
    /// <summary>
    /// Last accepted name, starting from the constructor's name; when it is empty the entry was
    /// never named, so CancelEdit removes the entry instead of reverting it.
    /// </summary>
    private string _confirmedName = name;
    private List<ItemId> _itemIds = [];

    [ObservableProperty]
    private string _name = name;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportPdfReportCommand))]
    private bool _isEditing = startEditing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportPdfReportCommand))]
    private bool _isLoading;

    public CollectionId? Id { get; private set; } = id;

    public void AssignId(CollectionId id)
    {
        Id = id;
        // Id is a plain property with no change notification, so the export command must be
        // re-queried here or it would keep reporting that it cannot run.
        ExportPdfReportCommand.NotifyCanExecuteChanged();
    }

    public IReadOnlyList<ItemId> ItemIds => _itemIds;

    public void SetLoadingState(bool isLoading) => IsLoading = isLoading;

    public void SetItemIds(IEnumerable<ItemId> itemIds)
    {
        _itemIds = itemIds.ToList();
        ExportPdfReportCommand.NotifyCanExecuteChanged();
    }

    private bool CanExportPdfReport() =>
        Id is not null
        && _itemIds.Count > 0
        && !IsEditing
        && !IsLoading;

    [RelayCommand(CanExecute = nameof(CanExportPdfReport))]
    private async Task ExportPdfReportAsync()
    {
        // Rechecked for direct calls to the command that skip its CanExecute check.
        if (!CanExportPdfReport())
            return;

        try
        {
            // Setting IsLoading disables export while the callback runs, and the finally block
            // clears it even if the callback throws.
            IsLoading = true;
            await exportPdfReportAsync(this);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Select()
    {
        // While renaming, a selection does not broadcast a change.
        if (!IsEditing)
        {
            WeakReferenceMessenger.Default.Send(
                new SelectedCollectionItemChangedMessage(this));
        }
    }

    [RelayCommand]
    private void StartEdit() => IsEditing = true;

    [RelayCommand]
    private async Task RemoveAsync()
    {
        try
        {
            IsLoading = true;
            await deleteAsync(this);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmEditAsync()
    {
        if (!IsEditing)
            return;

        var trimmed = Name.Trim();
        var wasPersisted = Id is not null;
        var previousConfirmedName = _confirmedName;

        // A blank name such as "   " counts as a cancel, which reverts to the confirmed name or
        // removes a never-named entry.
        if (trimmed.Length == 0)
        {
            CancelEdit();
            return;
        }

        // Only surrounding whitespace differs, e.g. " Books " against "Books", so the trimmed text
        // is committed without calling confirmNameAsync.
        if (trimmed == _confirmedName)
        {
            Name = trimmed;
            IsEditing = false;
            return;
        }

        try
        {
            IsLoading = true;
            if (await confirmNameAsync(this, trimmed))
            {
                Name = trimmed;
                _confirmedName = trimmed;
                IsEditing = false;

                // The rename message is sent only for entries that already had an Id, so naming an
                // unsaved entry for the first time is not announced.
                if (wasPersisted && trimmed != previousConfirmedName)
                {
                    WeakReferenceMessenger.Default.Send(new CollectionItemRenamedMessage(this));
                }
            }
            else
            {
                // The name was rejected, so the last accepted name is restored and editing mode
                // stays on.
                Name = _confirmedName;
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;

        if (_confirmedName.Length == 0)
        {
            removeSelf(this);
            return;
        }

        Name = _confirmedName;
    }
}
