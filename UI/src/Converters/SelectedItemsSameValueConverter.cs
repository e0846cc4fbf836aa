/*
 * Reduces a selection of item view models to one display value for a single field. The binding
 * parameter picks the field: either a metadata field definition or the name of one of five media
 * properties. A shared value is shown as is, and a mix is shown as a dash.
 */
using Avalonia.Data.Converters;
using Domain.Models;
using UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UI.Converters;

public class SelectedItemsSameValueConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not IEnumerable<ItemViewModel> itemViewModels)
            return null;

        var values = itemViewModels.Select(item => GetValue(item, parameter)).ToList();
        // A null or empty selection yields null, so nothing is shown rather than a dash.
        if (values.Count == 0)
            return null;

        var firstValue = values[0];
        // A null first value also gives "-", even if every item is null; for example, resolutions
        // of [1080p, 720p] give "-".
        return firstValue == null || values.Any(current => !Equals(firstValue, current))
            ? "-"
            : firstValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();

    private static object? GetValue(ItemViewModel itemViewModel, object? parameter)
    {
        // Metadata is matched by field name, not by reference, and the first matching effective
        // value is used.
        if (parameter is MetadataFieldDefinition metadataField)
            return itemViewModel.EffectiveMetadataFieldValues.FirstOrDefault(metadataFieldValue => metadataFieldValue.MetadataField?.Name == metadataField.Name)?.Value;

        // Any other parameter type, or an unlisted property name, yields null for every item,
        // which the caller then shows as "-".
        return parameter is not string propertyName
            ? null
            : propertyName switch
            {
                nameof(ItemViewModel.Resolution) => itemViewModel.Resolution,
                nameof(ItemViewModel.AspectRatio) => itemViewModel.AspectRatio,
                nameof(ItemViewModel.DisplayDuration) => itemViewModel.DisplayDuration,
                nameof(ItemViewModel.Bitrate) => itemViewModel.Bitrate,
                nameof(ItemViewModel.FrameCount) => itemViewModel.FrameCount,
                _ => null
            };
    }
}
