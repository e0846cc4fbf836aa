/*
 * Holds one metadata value for display, copying the value and a view model of its field from the
 * model when constructed. Changes to Value are not written back into the stored model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Domain.Models;

namespace UI.ViewModels;

public partial class MetadataFieldValueViewModel(MetadataFieldValueModel metadataFieldValueModel) : ViewModelBase
{
    private MetadataFieldValueModel _metadataFieldValueModel = metadataFieldValueModel;

    public MetadataFieldValueId Id => _metadataFieldValueModel.Id;

    [ObservableProperty]
    private string? _value = metadataFieldValueModel.Value;

    [ObservableProperty]
    private MetadataFieldViewModel? _metadataField = new(metadataFieldValueModel.MetadataField);
}
