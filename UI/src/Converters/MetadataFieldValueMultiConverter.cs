/*
 * Does the same name lookup as MetadataFieldValueConverter, but takes the field name from a second
 * binding, so the result is recomputed when either the collection or the name changes. It needs
 * exactly two values, the collection first and a non-empty name second, and otherwise returns
 * null.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using UI.ViewModels;

namespace UI.Converters
{
    public class MetadataFieldValueMultiConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values == null || values.Count != 2)
                return null;

            if (values[0] is ObservableCollection<MetadataFieldValueViewModel> metadataValues &&
                values[1] is string metadataFieldName && !string.IsNullOrEmpty(metadataFieldName))
            {
                return metadataValues.FirstOrDefault(
                    m => m.MetadataField?.Name == metadataFieldName
                )?.Value;
            }

            return null;
        }
    }
}
