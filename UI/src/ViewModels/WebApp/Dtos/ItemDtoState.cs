/*
 * Item states for the web app; with a string enum converter, System.Text.Json writes the attribute
 * names.
 */
using System.Text.Json.Serialization;

namespace UI.ViewModels.WebApp.Dtos 
{
    public enum ItemDtoState
    {
        [JsonStringEnumMemberName("indexing")]
        Indexing,
        [JsonStringEnumMemberName("ready")]
        Ready,
        [JsonStringEnumMemberName("error")]
        Error
    }
}
