/*
 * Section layouts, grouped or flat, serialized as their attribute names by a string enum
 * converter.
 */
using System.Text.Json.Serialization;

namespace UI.ViewModels.WebApp.Models
{
    public enum SectionLayout
    {
        [JsonStringEnumMemberName("grouped")]
        Grouped,
        [JsonStringEnumMemberName("flat")]
        Flat
    }
}
