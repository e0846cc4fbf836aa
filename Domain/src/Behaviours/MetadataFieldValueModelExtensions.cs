/*
 * Reads the duration metadata value of a field-value collection as a number of seconds.
 */
using FenleNex.Win.SharedDependencies.Utilities.Option;
using Domain.Models;
using Domain.Types;

namespace Domain.Behaviours;

public static class MetadataFieldValueModelExtensions
{
    public static Option<double> GetDurationSeconds(
        this IReadOnlyCollection<MetadataFieldValueModel> metadataFieldValueModels
    )
    {
        // Takes the first value whose field name equals the duration constant's name. Commas
        // become dots, so '12,5' and '12.5' both parse to 12.5 under the invariant culture, and
        // text that does not parse gives an empty result.
        return Option.Some(metadataFieldValueModels.FirstOrDefault(
            metadataFieldValueModel => metadataFieldValueModel.MetadataField.Name
                == HermesMetadataConstants.Duration.Name
        ))
            .MapOptional(metadataFieldValueModel => Option.Some(metadataFieldValueModel.Value))
            .Map(durationValue => durationValue.Replace(',', '.'))
            .MapOptional(durationValue => durationValue.TryParseInvariantDouble());
    }
}
