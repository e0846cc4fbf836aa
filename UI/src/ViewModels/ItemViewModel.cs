/*
 * Wraps one item model and one of its storage locations for display, and turns the item's metadata
 * values into a readable duration, bitrate, aspect ratio, resolution and frame count. Each derived
 * property reads the merged list from EffectiveMetadataFieldValues, where a custom value replaces
 * the default value of the same field name. Metadata text is parsed through TryParseDouble.
 * ItemModel is the shared state: replacing it notifies every derived property listed on its field.
 * PlatformPath and IsOnline stay empty until SetPath runs, and SetPath writes the found file state
 * back into both the storage item and the item model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Domain.Models;
using Domain.Behaviours;
using Domain.Types;
using UI.Helpers;
using UI.ViewModels.WebApp.Models;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace UI.ViewModels;

public partial class ItemViewModel : ViewModelBase
{
    private readonly string _thumbnailsFolderPath;

    /// <summary>
    /// Assigning the generated ItemModel property raises PropertyChanged for each listed property.
    /// Assigning the field directly, as the constructor does, raises nothing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CustomMetadataFieldValues))]
    [NotifyPropertyChangedFor(nameof(DefaultMetadataFieldValues))]
    [NotifyPropertyChangedFor(nameof(EffectiveMetadataFieldValues))]
    [NotifyPropertyChangedFor(nameof(ItemTags))]
    [NotifyPropertyChangedFor(nameof(Duration))]
    [NotifyPropertyChangedFor(nameof(DisplayDuration))]
    [NotifyPropertyChangedFor(nameof(Bitrate))]
    [NotifyPropertyChangedFor(nameof(AspectRatio))]
    [NotifyPropertyChangedFor(nameof(Resolution))]
    [NotifyPropertyChangedFor(nameof(FrameCount))]
    private ItemModel _itemModel;

    [ObservableProperty]
    private PlatformPath? _platformPath;

    [ObservableProperty]
    private bool _isOnline;

    public ItemViewModel(ItemModel itemModel, StorageItemViewModel storageItem, string thumbnailsFolderPath)
    {
        _thumbnailsFolderPath = thumbnailsFolderPath;

        _itemModel = itemModel;
        StorageItem = storageItem;
        // The identifier is built once here and is not rebuilt when SetPath later replaces the
        // item model.
        Identifier = WebAppItemIdentifier.New(itemModel.Id, storageItem.StorageId, storageItem.NormalizedItemPath);
    }

    public StorageItemViewModel StorageItem { get; }

    public WebAppItemIdentifier Identifier { get; }

    public ItemId Id => ItemModel.Id;

    public string Name => ItemModel.Name;

    public ItemType Type => ItemModel.Type;

    public string DisplaySize => FileSizeHelper.HumanizeFileSize(StorageItem.FileSize);

    public IReadOnlyCollection<StorageItemModel> StorageItemModels => ItemModel.StorageItems;

    public StorageId StorageId => StorageItem.StorageId;

    public NormalizedPath NormalizedItemPath =>  StorageItem.NormalizedItemPath;

    public DateTime CreationDate => StorageItem.CreationDate;

    public bool IsThumbnailImageExtracted => TryGetPosterThumbnailFilePath() is Some<string>;

    /// <summary>
    /// Each access builds a new collection of new view models, so changes made through one returned
    /// collection are not seen by the next access.
    /// </summary>
    public ObservableCollection<MetadataFieldValueViewModel> CustomMetadataFieldValues
        => new(ItemModel.CustomMetadataFieldValues.Select(metadataFieldValueModel => new MetadataFieldValueViewModel(metadataFieldValueModel)));

    public ObservableCollection<MetadataFieldValueViewModel> DefaultMetadataFieldValues
        => new(ItemModel.DefaultMetadataFieldValues.Select(metadataFieldValueModel => new MetadataFieldValueViewModel(metadataFieldValueModel)));

    /// <summary>
    /// Keeps each default value whose field name has no custom value, then appends all custom
    /// values. For defaults Duration and FPS plus a custom FPS, the result is the default Duration
    /// followed by the custom FPS, so the FirstOrDefault lookups below pick the custom one.
    /// </summary>
    public ObservableCollection<MetadataFieldValueViewModel> EffectiveMetadataFieldValues =>
        new(ItemModel.DefaultMetadataFieldValues
            .Where(defaultMetadataFieldValueModel => ItemModel.CustomMetadataFieldValues.All(metadataFieldValueModel =>
                metadataFieldValueModel.MetadataField.Name != defaultMetadataFieldValueModel.MetadataField.Name))
            .Concat(ItemModel.CustomMetadataFieldValues)
            .Select(metadataFieldValueModel => new MetadataFieldValueViewModel(metadataFieldValueModel)));

    public ObservableCollection<ItemTagViewModel> ItemTags =>
        new(ItemModel.ItemTags.Select(itemTagModel => new ItemTagViewModel(itemTagModel)));

    /// <summary>
    /// For 3725 seconds this gives "1h 2m 5s".
    /// </summary>
    public string? DisplayDuration => Duration is { } seconds ? seconds.ToDisplayDuration() : null;

    public double? Duration
    {
        get
        {
            var seconds = EffectiveMetadataFieldValues?
                .FirstOrDefault(metadataFieldValueViewModel => metadataFieldValueViewModel.MetadataField?.Name == HermesMetadataConstants.Duration.Name)?.Value;
            // A missing, empty, unparsable, zero or negative duration gives null, while "12.5"
            // gives 12.5.
            if (string.IsNullOrEmpty(seconds))
            {
                return null;
            }

            return TryParseDouble(seconds, out var durationSeconds) && durationSeconds > 0
                ? durationSeconds
                : null;
        }
    }

    public string? Bitrate
    {
        get
        {
            var seconds = EffectiveMetadataFieldValues?
                .FirstOrDefault(metadataFieldValueViewModel => metadataFieldValueViewModel.MetadataField?.Name == HermesMetadataConstants.Duration.Name)?.Value;
            if (string.IsNullOrEmpty(seconds))
            {
                return null;
            }

            if (TryParseDouble(seconds, out var durationSeconds) && durationSeconds > 0)
            {
                // Size times 8 over the duration in seconds: a size of 1,000,000 over 10 seconds
                // gives 800,000, and the cast drops any fraction.
                var bitratePerSecond = (long)(StorageItem.FileSize * 8L / durationSeconds);
                return bitratePerSecond.HumanizeBitrate();
            }

            return null;
        }
    }

    public string? AspectRatio
    {
        get
        {
            var aspectRatioValue = EffectiveMetadataFieldValues?
                .FirstOrDefault(metadataFieldValueViewModel => metadataFieldValueViewModel.MetadataField?.Name == HermesMetadataConstants.AspectRatio.Name)?.Value;
            if (string.IsNullOrEmpty(aspectRatioValue))
            {
                return null;
            }

            // Formats to two decimals and turns any dot into a comma, so 1.7777 becomes "1,78:1".
            return TryParseDouble(aspectRatioValue, out var ratio) && ratio > 0
                ? $"{ratio.ToString("0.00").Replace('.', ',')}:1"
                : null;
        }
    }

    public string? Resolution
    {
        get
        {
            var width = EffectiveMetadataFieldValues?
                .FirstOrDefault(metadataFieldValueViewModel => metadataFieldValueViewModel.MetadataField?.Name == HermesMetadataConstants.HorizontalResolution.Name)?.Value;
            var height = EffectiveMetadataFieldValues?
                .FirstOrDefault(metadataFieldValueViewModel => metadataFieldValueViewModel.MetadataField?.Name == HermesMetadataConstants.VerticalResolution.Name)?.Value;
            // Both raw strings are joined without parsing, so "1920" and "1080" give "1920x1080".
            // If either is missing or empty, the result is null.
            return !string.IsNullOrEmpty(width) && !string.IsNullOrEmpty(height) ? $"{width}x{height}" : null;
        }
    }

    public int? FrameCount
    {
        get
        {
            var durationText = EffectiveMetadataFieldValues?
                .FirstOrDefault(metadataFieldValueViewModel => metadataFieldValueViewModel.MetadataField?.Name == HermesMetadataConstants.Duration.Name)?.Value;
            var frameRate = EffectiveMetadataFieldValues?
                .FirstOrDefault(metadataFieldValueViewModel => metadataFieldValueViewModel.MetadataField?.Name == HermesMetadataConstants.FPS.Name)?.Value;
            // Both values must parse and be positive. For example, 10.5 seconds at 29.97 fps gives
            // 314.685, which is floored to 314.
            return !string.IsNullOrEmpty(durationText) && TryParseDouble(durationText, out var durationSeconds) && durationSeconds > 0 &&
                   !string.IsNullOrEmpty(frameRate) && TryParseDouble(frameRate, out var fps) && fps > 0
                ? (int)Math.Floor(durationSeconds * fps)
                : null;
        }
    }

    public void SetPath(Option<StorageRoot> storageRootOption)
    {
        // With no storage root, the path and online flag are cleared and the storage item's file
        // state is left unchanged.
        if (storageRootOption is not Some<StorageRoot>(var storageRoot))
        {
            PlatformPath = null;
            IsOnline = false;
            return;
        }

        PlatformPath = ItemModel.CreateBrowsablePlatformPath(storageRoot, StorageItem.StorageItemModel);
        // The path points at the folder unless the item has exactly one asset, so both a directory
        // and a file count as present.
        IsOnline = Directory.Exists(PlatformPath) || File.Exists(PlatformPath);

        // This must come before the next line, because the copied storage item model takes its
        // FileState from here.
        StorageItem.FileState = IsOnline ? FileState.OK : FileState.MISSING;

        var updatedStorageItemModel = StorageItem.StorageItemModel with { FileState = StorageItem.FileState };
        // Replaces only the storage item model whose StorageId and NormalizedItemPath both match
        // and keeps the others as they were. Assigning through the property raises the
        // notifications declared on the field.
        ItemModel = ItemModel with { StorageItems = [..ItemModel.StorageItems.Select(existingStorageItemModel => existingStorageItemModel.StorageId == updatedStorageItemModel.StorageId && existingStorageItemModel.NormalizedItemPath == updatedStorageItemModel.NormalizedItemPath ? updatedStorageItemModel : existingStorageItemModel)] };
    }

    public Option<string> TryGetPosterThumbnailUri() => ItemModel.Identifier.TryGetPosterThumbnailUri(_thumbnailsFolderPath);

    public Option<string> TryGetPosterThumbnailFilePath() => ItemModel.Identifier.TryGetPosterThumbnailFilePath(_thumbnailsFolderPath);

    public List<string> GetThumbnailUris()
    {
        return ItemModel.Identifier.GetThumbnailUris(_thumbnailsFolderPath, ItemModel.ScrubCount, 0);
    }

    private static bool TryParseDouble(string value, out double result)
    {
        // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
        // separator, so "23,976" fails here and then parses as 23.976 on the second try.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            return true;

        // Some metadata values might use a locale decimal separator.
        return double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

}
