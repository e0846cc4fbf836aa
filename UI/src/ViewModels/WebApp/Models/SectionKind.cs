/*
 * Kinds of web app sections. When a string enum converter is used, System.Text.Json writes each
 * kind as its attribute name, for example SavedSearch as savedSearch.
 */
using System.Text.Json.Serialization;

namespace UI.ViewModels.WebApp.Models
{
    public enum SectionKind
    {
        [JsonStringEnumMemberName("storage")]
        Storage,
        [JsonStringEnumMemberName("collection")]
        Collection,
        [JsonStringEnumMemberName("savedSearch")]
        SavedSearch,
        [JsonStringEnumMemberName("allItems")]
        AllItems,
        [JsonStringEnumMemberName("hidden")]
        Hidden
    }
}
