/*
 * Drives the inspector's editable metadata fields for the current item selection. A fixed list of
 * seven field view models is created once. SetMetadataFieldValuesForItems rebinds each field to
 * the given items by wiring its save and reset callbacks and filling in its shown value and
 * custom-value flag. Saving sends an add-or-update command per item, replaces that field among the
 * item's custom values, and pushes the new ItemModel through the clip viewer service and onto the
 * item view model. Resetting does the same with a delete command. Both then recompute the field's
 * state from the items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using BusinessLogic.Features.Metadata;
using Domain.Models;
using Domain.Types;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels;

public class InspectorEditableMetadataFieldValuesViewModel : ViewModelBase
{
    private readonly ICommandHandler<AddOrUpdateMetadataFieldValuesCommand, IEnumerable<MetadataFieldValueModel>> _addOrUpdateMetadataFieldValuesCommandHandler;
    private readonly ICommandHandler<DeleteMetadataFieldValuesCommand> _deleteMetadataFieldValuesCommandHandler;
    private readonly IClipViewerService _clipViewerService;

    /// <summary>
    /// Fields shown, in this order. The property is get-only, so bindings keep these same instances
    /// and only their values and callbacks change with each selection.
    /// </summary>
    public ObservableCollection<InspectorEditableMetadataFieldValueViewModel> InspectorEditableMetadataFieldValueViewModels { get; } =
        new ObservableCollection<InspectorEditableMetadataFieldValueViewModel>
        {
            new InspectorEditableMetadataFieldValueViewModel(HermesMetadataConstants.LensModel),
            new InspectorEditableMetadataFieldValueViewModel(HermesMetadataConstants.Scene),
            new InspectorEditableMetadataFieldValueViewModel(HermesMetadataConstants.Take),
            new InspectorEditableMetadataFieldValueViewModel(ProductionMetadataConstants.Production),
            new InspectorEditableMetadataFieldValueViewModel(ProductionMetadataConstants.Episode),
            new InspectorEditableMetadataFieldValueViewModel(ProductionMetadataConstants.Director),
            new InspectorEditableMetadataFieldValueViewModel(ProductionMetadataConstants.ShootDay),
        };

    public InspectorEditableMetadataFieldValuesViewModel(
        ICommandHandler<AddOrUpdateMetadataFieldValuesCommand, IEnumerable<MetadataFieldValueModel>> addOrUpdateMetadataFieldValuesCommandHandler,
        ICommandHandler<DeleteMetadataFieldValuesCommand> deleteMetadataFieldValuesCommandHandler,
        IClipViewerService clipViewerService)
    {
        _addOrUpdateMetadataFieldValuesCommandHandler = addOrUpdateMetadataFieldValuesCommandHandler;
        _deleteMetadataFieldValuesCommandHandler = deleteMetadataFieldValuesCommandHandler;
        _clipViewerService = clipViewerService;
    }

    public void SetMetadataFieldValuesForItems(ObservableCollection<ItemViewModel>? itemViewModels)
    {
        // Snapshot of the selection, used for the initial values only.
        ItemViewModel[]? selectedItemViewModels = itemViewModels?.ToArray();

        foreach (InspectorEditableMetadataFieldValueViewModel inspectorEditableMetadataFieldValueViewModel in InspectorEditableMetadataFieldValueViewModels)
        {
            // The callbacks capture the collection itself rather than the snapshot, so a later
            // save or reset enumerates whatever the collection holds at that time.
            inspectorEditableMetadataFieldValueViewModel.SetSaveAsync(value => SaveEditableMetadataFieldValueForItemsAsync(itemViewModels, value));
            inspectorEditableMetadataFieldValueViewModel.SetResetAsync(value => ResetEditableMetadataFieldValueForItemsAsync(itemViewModels, value));
            // A null or empty selection shows an empty string.
            inspectorEditableMetadataFieldValueViewModel.SetValue(
                selectedItemViewModels == null || selectedItemViewModels.Length == 0 ?
                    string.Empty :
                    GetMetadataFieldValueForItems(selectedItemViewModels, inspectorEditableMetadataFieldValueViewModel.MetadataField));
            // False for a null selection, and also for an empty one because Any over no items is
            // false.
            inspectorEditableMetadataFieldValueViewModel.HasCustomValue =
                selectedItemViewModels != null && HasCustomMetadataFieldValueForItems(selectedItemViewModels, inspectorEditableMetadataFieldValueViewModel.MetadataField);
        }
    }

    private static bool HasCustomMetadataFieldValueForItems(IEnumerable<ItemViewModel> itemViewModels, MetadataFieldDefinition metadataField)
    {
        // True when at least one item has a custom value for a field with the same Name. Fields
        // are matched by name, not by object identity.
        return itemViewModels.Any(itemViewModel => itemViewModel.CustomMetadataFieldValues.Any(metadataFieldValueViewModel => metadataFieldValueViewModel.MetadataField?.Name == metadataField.Name));
    }

    private static string GetMetadataFieldValueForItems(IEnumerable<ItemViewModel> itemViewModels, MetadataFieldDefinition metadataField)
    {
        // One entry per item: that item's effective value for the field, or null when it has none.
        List<string?> metadataFieldValues = itemViewModels
            .Select(itemViewModel => itemViewModel.EffectiveMetadataFieldValues.FirstOrDefault(metadataFieldValueViewModel => metadataFieldValueViewModel.MetadataField?.Name == metadataField.Name)?.Value)
            .ToList();

        // No item has a value, so the field shows empty.
        if (metadataFieldValues.All(value => value == null))
        {
            return string.Empty;
        }

        string? firstMetadataFieldValue = metadataFieldValues.FirstOrDefault();

        // Differing values show "-". For example, "A","A" gives "A", while "A",null gives "-"
        // because a missing value counts as different. The case null,null already returned empty
        // above.
        return metadataFieldValues.Any(current => !Equals(firstMetadataFieldValue, current)) ? "-" : firstMetadataFieldValue ?? string.Empty;
    }

    private async Task ResetEditableMetadataFieldValueForItemsAsync(IEnumerable<ItemViewModel>? itemViewModels, InspectorEditableMetadataFieldValueViewModel inspectorEditableMetadataFieldValueViewModel)
    {
        if (itemViewModels == null || inspectorEditableMetadataFieldValueViewModel == null)
        {
            return;
        }

        // Materialized once, so the loop and the final recompute see the same items.
        ItemViewModel[] itemViewModelArray = itemViewModels.ToArray();
        foreach (ItemViewModel itemViewModel in itemViewModelArray)
        {
            // Describes the field to delete from the definition's name and description, with
            // MetadataFieldId.Default as its id.
            MetadataFieldModel metadataField = new MetadataFieldModel(
                MetadataFieldId.Default,
                inspectorEditableMetadataFieldValueViewModel.MetadataField.Name,
                inspectorEditableMetadataFieldValueViewModel.MetadataField.Description);
            // Each delete is awaited before that item's local state changes. An exception here is
            // not caught, so it ends the loop and leaves earlier items already reset.
            await _deleteMetadataFieldValuesCommandHandler.Handle(
                new DeleteMetadataFieldValuesCommand(itemViewModel.Id, new[] { metadataField }),
                new CancellationToken());

            // The item's custom values without this field; all other fields are kept.
            List<MetadataFieldValueModel> customMetadataFieldValues = new List<MetadataFieldValueModel>();
            customMetadataFieldValues.AddRange(itemViewModel.ItemModel.CustomMetadataFieldValues
                .Where(existingMetadataFieldValueModel => existingMetadataFieldValueModel.MetadataField.Name != inspectorEditableMetadataFieldValueViewModel.MetadataField.Name));

            IReadOnlyCollection<MetadataFieldValueModel> updatedCustomMetadataFieldValues = customMetadataFieldValues;
            // The same new list goes to the clip viewer service for the item with this id and is
            // also set directly on this item view model.
            await _clipViewerService.UpdateItemViewModelsAsync(
                itemViewModel.Id,
                t =>
                {
                    t.ItemModel = t.ItemModel with { CustomMetadataFieldValues = updatedCustomMetadataFieldValues };
                },
                false);
            itemViewModel.ItemModel = itemViewModel.ItemModel with { CustomMetadataFieldValues = updatedCustomMetadataFieldValues };
        }

        // The shown value is recomputed from the items' effective values now that the custom
        // entries are gone. HasCustomValue is cleared because every item just had this field
        // removed from its custom list.
        inspectorEditableMetadataFieldValueViewModel.SetValue(GetMetadataFieldValueForItems(itemViewModelArray, inspectorEditableMetadataFieldValueViewModel.MetadataField));
        inspectorEditableMetadataFieldValueViewModel.HasCustomValue = false;
    }

    private async Task SaveEditableMetadataFieldValueForItemsAsync(IEnumerable<ItemViewModel>? itemViewModels, InspectorEditableMetadataFieldValueViewModel inspectorEditableMetadataFieldValueViewModel)
    {
        if (itemViewModels == null || inspectorEditableMetadataFieldValueViewModel == null)
        {
            return;
        }

        ItemViewModel[] itemViewModelArray = itemViewModels.ToArray();
        // Set when any item's save throws. The loop continues, so the remaining items are still
        // saved.
        bool hadFailure = false;

        foreach (ItemViewModel itemViewModel in itemViewModelArray)
        {
            // The value to save uses default ids, and the field is described only by its name and
            // description.
            MetadataFieldValueModel metadataFieldValue = new MetadataFieldValueModel(
                MetadataFieldValueId.Default,
                new MetadataFieldModel(
                    MetadataFieldId.Default,
                    inspectorEditableMetadataFieldValueViewModel.MetadataField.Name,
                    inspectorEditableMetadataFieldValueViewModel.MetadataField.Description),
                inspectorEditableMetadataFieldValueViewModel.Value);

            try
            {
                // The handler's returned values are what get stored locally, not the model built
                // above.
                IEnumerable<MetadataFieldValueModel> result = await _addOrUpdateMetadataFieldValuesCommandHandler.Handle(
                    new AddOrUpdateMetadataFieldValuesCommand(itemViewModel.Id, new[] { metadataFieldValue }),
                    new CancellationToken());

                List<MetadataFieldValueModel> customMetadataFieldValues = new List<MetadataFieldValueModel>();
                // Drops this field's previous custom entries, keeps every other field's entries,
                // then appends the handler's result.
                customMetadataFieldValues.AddRange(itemViewModel.ItemModel.CustomMetadataFieldValues
                    .Where(existingMetadataFieldValueModel => existingMetadataFieldValueModel.MetadataField.Name != inspectorEditableMetadataFieldValueViewModel.MetadataField.Name));
                customMetadataFieldValues.AddRange(result);

                IReadOnlyCollection<MetadataFieldValueModel> updatedCustomMetadataFieldValues = customMetadataFieldValues;
                await _clipViewerService.UpdateItemViewModelsAsync(
                    itemViewModel.Id,
                    x =>
                    {
                        x.ItemModel = x.ItemModel with { CustomMetadataFieldValues = updatedCustomMetadataFieldValues };
                    },
                    false);
                // The clip viewer service and this item view model receive the same list, so both
                // hold the updated ItemModel.
                itemViewModel.ItemModel = itemViewModel.ItemModel with { CustomMetadataFieldValues = updatedCustomMetadataFieldValues };
            }
            catch
            {
                hadFailure = true;
            }
        }

        // After a failure the shown value is rebuilt from what the items now hold. On full success
        // Value already holds what was saved, and the caller commits it.
        if (hadFailure)
        {
            inspectorEditableMetadataFieldValueViewModel.SetValue(GetMetadataFieldValueForItems(itemViewModelArray, inspectorEditableMetadataFieldValueViewModel.MetadataField));
        }

        // Recomputed from the items rather than set to true, because a save can fail for some or
        // all of them.
        inspectorEditableMetadataFieldValueViewModel.HasCustomValue = HasCustomMetadataFieldValueForItems(itemViewModelArray, inspectorEditableMetadataFieldValueViewModel.MetadataField);
    }
}
