/*
 * Immutable, non-inheritable pairing of an item identifier with its float search score.
 */
namespace Domain.Models;

public sealed record EmbeddingSearchResult(
    ItemIdentifier Identifier,
    float Score);
