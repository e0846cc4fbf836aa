/*
 * Exposes one metadata field for binding. Name and Description are copied once in the constructor
 * through the generated properties, so they raise change notifications, while Id keeps reading the
 * stored model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Domain.Models;

namespace UI.ViewModels;

public partial class MetadataFieldViewModel : ViewModelBase
{
    private readonly MetadataFieldModel _metadataFieldModel;

    public MetadataFieldId Id => _metadataFieldModel.Id;

    [ObservableProperty]
    private string? _name;

    [ObservableProperty]
    private string? _description;

    public MetadataFieldViewModel(MetadataFieldModel metadataFieldModel)
    {
        _metadataFieldModel = metadataFieldModel;

        Name = metadataFieldModel.Name;
        Description = metadataFieldModel.Description;
    }
}
