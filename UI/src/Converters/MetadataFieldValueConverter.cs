/*
 * Finds, in a collection of metadata field value view models, the value whose field name matches
 * the converter parameter, so a single binding can show one named field. The parameter may be the
 * name itself or a MetadataFieldDefinition; any other parameter, an empty name, or a bound value
 * that is not that exact collection type gives null.
 */
using Avalonia.Data.Converters;
using Domain.Models;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using UI.ViewModels;

namespace UI.Converters
{
    public class MetadataFieldValueConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is ObservableCollection<MetadataFieldValueViewModel> metadataValues)
            {
                string? metadataFieldName = parameter switch
                {
                    string s => s,
                    MetadataFieldDefinition definition => definition.Name,
                    _ => null
                };

                if (!string.IsNullOrEmpty(metadataFieldName))
                {
                    // The first match wins if names repeat; no match, or entries whose
                    // MetadataField is null, yield null through ?.Value.
                    return metadataValues.FirstOrDefault(
                        metadataFieldValueModel => 
                            metadataFieldValueModel.MetadataField?.Name == metadataFieldName
                    )?.Value;
                }
            }
            return null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
