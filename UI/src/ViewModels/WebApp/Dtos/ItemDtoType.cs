/*
 * Media types of items; a string enum converter serializes them as the attribute names.
 */
using System.Text.Json.Serialization;

namespace UI.ViewModels.WebApp.Dtos 
{
    public enum ItemDtoType
    {
        [JsonStringEnumMemberName("video")]
        Video,
        [JsonStringEnumMemberName("audio")]
        Audio,
        [JsonStringEnumMemberName("image")]
        Image
    }
}
