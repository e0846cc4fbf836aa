/*
 * Marker message with no data, whose type alone signals that a storage was deleted.
 */
namespace UI.Messages.Storages;

public sealed class StorageDeletedMessage;
