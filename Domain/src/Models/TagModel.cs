namespace Domain.Models;

/// <summary>
/// A record class representing a tag with an identifier and a value.
/// </summary>
/// <param name="Id">The identifier of the tag.</param>
/// <param name="Value">The value of the tag.</param>
public record TagModel(TagId Id, string Value);
