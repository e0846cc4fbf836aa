/*
 * Immutable record naming a storage by id, identifier, name and label.
 */
namespace Domain.Models;

public record StorageModel(StorageId Id, StorageIdentifier Identifier, string Name, string Label);
