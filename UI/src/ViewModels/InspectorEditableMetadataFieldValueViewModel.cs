/*
 * Holds the editing state of one inspector metadata field: the shown Value, the last committed
 * value in _currentValue, and whether an edit is in progress. The owner passes in save and reset
 * callbacks through SetSaveAsync and SetResetAsync, and pushes committed values in with SetValue,
 * which also ends editing. Confirm, clear and reset run their callback and then take the resulting
 * Value as the new committed value, while cancel puts the committed value back. Changes to Value
 * and HasCustomValue ask Clear and Reset to re-evaluate whether they can run.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Domain.Models;

namespace UI.ViewModels;

public partial class InspectorEditableMetadataFieldValueViewModel : ViewModelBase
{
    private Func<InspectorEditableMetadataFieldValueViewModel, Task>? _saveAsync;
    private Func<InspectorEditableMetadataFieldValueViewModel, Task>? _resetAsync;
    /// <summary>
    /// Committed value: CancelEdit restores it, and CanReset compares Value against it.
    /// </summary>
    private string _currentValue = string.Empty;

    public InspectorEditableMetadataFieldValueViewModel(MetadataFieldDefinition metadataField)
    {
        MetadataField = metadataField;
        _value = string.Empty;
    }

    public MetadataFieldDefinition MetadataField { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetCommand))]
    private string _value;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetCommand))]
    private bool _hasCustomValue;

    public void SetValue(string value)
    {
        _currentValue = value;
        Value = value;
        IsEditing = false;
    }

    [RelayCommand]
    private void StartEdit()
    {
        // IsEditing is set later, from the UI dispatcher queue at Background priority, not during
        // this call.
        Dispatcher.UIThread.Post(() => IsEditing = true, DispatcherPriority.Background);
    }

    public void SetSaveAsync(Func<InspectorEditableMetadataFieldValueViewModel, Task> saveAsync)
    {
        _saveAsync = saveAsync;
    }

    public void SetResetAsync(Func<InspectorEditableMetadataFieldValueViewModel, Task> resetAsync)
    {
        _resetAsync = resetAsync;
    }

    [RelayCommand]
    private async Task ConfirmEditAsync()
    {
        // IsEditing is read before it is cleared, so a confirm that arrives after editing has
        // already ended does not save again.
        bool shouldSave = IsEditing;
        IsEditing = false;

        // Without a save callback, confirming only leaves edit mode and the typed Value stays
        // uncommitted.
        if (shouldSave && _saveAsync != null)
        {
            await _saveAsync(this);
            _currentValue = Value;
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        Value = _currentValue;
        IsEditing = false;
    }

    private bool CanClear() => !string.IsNullOrEmpty(Value);

    [RelayCommand(CanExecute = nameof(CanClear))]
    private async Task ClearAsync()
    {
        Value = string.Empty;

        if (_saveAsync != null)
        {
            await _saveAsync(this);
            _currentValue = Value;
        }
    }

    /// <summary>
    /// Reset is available when the field has a custom value or the shown Value differs from the
    /// committed one, e.g. typing "B" over a committed "A".
    /// </summary>
    private bool CanReset() => HasCustomValue || Value != _currentValue;

    [RelayCommand(CanExecute = nameof(CanReset))]
    private async Task ResetAsync()
    {
        if (_resetAsync != null)
        {
            await _resetAsync(this);
            _currentValue = Value;
        }
    }
}
