/*
 * Wraps one item tag for the inspector, or a placeholder entry used to type a new tag. The
 * constructor is private, so instances come only from the three factory methods. The id, type and
 * text properties fall back to defaults when there is no tag model, as with the placeholder.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Domain.Models;
using Domain.Types;

namespace UI.ViewModels;

public partial class InspectorItemTagViewModel : ViewModelBase
{
    private readonly ItemTagModel? _itemTagModel;
    [ObservableProperty]
    private bool _isInputPlaceholder;
    [ObservableProperty]
    private bool _isSelected;

    public ItemTagModel? ItemTagModel => _itemTagModel;

    public TagId TagId => _itemTagModel?.TagId ?? TagId.Default;

    public ItemId ItemId => _itemTagModel?.ItemId ?? ItemId.Default;

    public TagType Type => _itemTagModel?.Type ?? TagType.USERCREATED;

    public string Text => _itemTagModel?.Tag.Value ?? string.Empty;

    private InspectorItemTagViewModel(ItemTagModel? itemTagModel, bool isInputPlaceholder = false)
    {
        _itemTagModel = itemTagModel;
        IsInputPlaceholder = isInputPlaceholder;
    }

    public static InspectorItemTagViewModel CreateTag(ItemTagModel itemTagModel) => new(itemTagModel);

    /// <summary>
    /// Builds a user-created tag from the text alone, with default tag and item ids, as an entry
    /// not yet tied to a stored tag or item.
    /// </summary>
    public static InspectorItemTagViewModel CreateTag(string text)
    {
        return new InspectorItemTagViewModel(new ItemTagModel(
            TagId.Default,
            ItemId.Default,
            TagType.USERCREATED,
            new TagModel(TagId.Default, text)));
    }

    /// <summary>
    /// No tag model, so Text is empty and Type is USERCREATED.
    /// </summary>
    public static InspectorItemTagViewModel CreateInputPlaceholder() => new(null, true);
}
