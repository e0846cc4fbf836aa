/*
 * Wraps an item-tag model for binding. Ids are read straight from the model, while Type and Value
 * are copied into observable properties at construction, so changing them leaves the model
 * untouched.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Domain.Models;
using Domain.Types;

namespace UI.ViewModels;

public partial class ItemTagViewModel : ViewModelBase
{
    private readonly ItemTagModel _itemTagModel;
    
    public TagId TagId => _itemTagModel.TagId;
    public ItemId ItemId => _itemTagModel.ItemId;
    
    [ObservableProperty]
    private TagType _type;

    [ObservableProperty]
    private string _value;
    
    public ItemTagViewModel(ItemTagModel itemTagModel)
    {
        _itemTagModel = itemTagModel;
        
        Type = _itemTagModel.Type;
        Value = _itemTagModel.Tag.Value;
    }
}
