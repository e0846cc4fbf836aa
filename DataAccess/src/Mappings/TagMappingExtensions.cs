using DataAccess.Entities;
using Domain.Models;

namespace DataAccess.Mappings;

public static class TagMappingExtensions
{
    /// <summary>
    /// Id and value only; the tag's item links are not mapped.
    /// </summary>
    public static TagModel ToModel(
        this Tag tagEntity)
    {
        var id = tagEntity.Id;
        var value = tagEntity.Value;

        return new(id, value);
    }

    /// <summary>
    /// Id is omitted, so the result is always inserted as a new tag.
    /// </summary>
    public static Tag ToEntity(
        this TagModel tagModel) =>
            new()
            {
                Value = tagModel.Value
            };
    
    /// <summary>
    /// A null source yields an empty sequence.
    /// </summary>
    public static IEnumerable<TagModel> ToModels(
        this IEnumerable<Tag>? tagEntities) =>
            tagEntities?.Select(tagEntity => tagEntity.ToModel()) 
                ?? [];
}
