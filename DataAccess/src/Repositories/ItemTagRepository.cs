/*
 * Reads, adds and removes the tags linked to one item through Entity Framework Core and returns
 * them as models. Each public method opens its own context from the factory with the caller's
 * settings and disposes it before returning, so no state is shared between calls. Both writing
 * methods load the item with its links and each link's tag, change that collection, and save
 * inside one transaction that is rolled back and rethrown on any failure. A missing item raises
 * ArgumentException in all three methods.
 */
using Microsoft.EntityFrameworkCore;

using Domain.Interfaces.Repositories;
using Domain.Models;

using DataAccess.Entities;
using DataAccess.Interfaces;
using DataAccess.Mappings;

namespace DataAccess.Repositories;

public class ItemTagRepository(ICanopyContextFactory contextFactory) : IItemTagRepository
{
	private readonly ICanopyContextFactory _contextFactory = contextFactory;

	public async Task<IEnumerable<ItemTagModel>> AddOrUpdateItemTagsAsync(DataAccessSettings dataAccessSettings, ItemId itemId, IEnumerable<ItemTagModel> itemTagModels, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();

		// An empty input skips the database entirely and falls through to the empty result.
		if (itemTagModels.Any())
		{
			using var context = _contextFactory.Create(dataAccessSettings);

			await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

			Item? itemEntity = null;
			var addedOrUpdatedItemTags = new HashSet<ItemTag>();
			try
			{
				cancellationToken.ThrowIfCancellationRequested();

				itemEntity = await context.Items
					.Include(ie => ie.ItemTags)
					.ThenInclude(itemTagEntity => itemTagEntity.Tag)
					.FirstOrDefaultAsync(ie => ie.Id == itemId, cancellationToken) ?? throw new ArgumentException($"Item with ID {itemId} not found");

				foreach (var itemTagModel in itemTagModels)
				{
					cancellationToken.ThrowIfCancellationRequested();

					var tagModel = itemTagModel.Tag ?? throw new ArgumentException("Tag cannot be null", nameof(itemTagModels));

					// Find existing tag with same value and type
					var existingTag = itemEntity.ItemTags.FirstOrDefault(itemTagEntity =>
						String.Equals(itemTagEntity.Tag.Value, tagModel.Value, StringComparison.OrdinalIgnoreCase) &&
						itemTagEntity.Type == itemTagModel.Type);

					// Matching ignores case on the value but requires the same type, and it
					// searches the item's current collection, which includes links added earlier
					// in this loop: if the input holds Red/A twice, the first pass adds it and the
					// second finds and moves it, so no duplicate link is created.
					if (existingTag != null)
					{
						// Move tag to top by removing and re-adding to collection to change priority
						itemEntity.ItemTags.Remove(existingTag);
						itemEntity.ItemTags.Add(existingTag);
						addedOrUpdatedItemTags.Add(existingTag);
					}
					else
					{
						// Add new tag (if it doesn't already exist)
						var tagEntity = context.Tags.Local.FirstOrDefault(t => t.Value == tagModel.Value)
							?? await context.Tags.FirstOrDefaultAsync(t => t.Value == tagModel.Value, cancellationToken)
							?? tagModel.ToEntity();
						// The tag lookup checks tags this context already tracks, then the
						// database, and only then builds a new one, so Red/A and Red/B in one call
						// share a single tag.
						var itemTagEntity = new ItemTag { ItemId = itemId, Tag = tagEntity, Type = itemTagModel.Type };
						itemEntity.ItemTags.Add(itemTagEntity);
						addedOrUpdatedItemTags.Add(itemTagEntity);
					}
				}

				await context.SaveChangesAsync(cancellationToken);
				await transaction.CommitAsync(cancellationToken);

				// Refresh itemEntity tags to return newly created ItemTag items
				// instead of previously returned ItemTag items which would be a duplicate.
				await context.Entry(itemEntity)
					.Collection(ie => ie.ItemTags)
					.Query()
					.Include(itemTagEntity => itemTagEntity.Tag)
					.LoadAsync(cancellationToken);
			}
			catch
			{
				await transaction.RollbackAsync(cancellationToken);
				throw;
			}

			if (itemEntity != null)
			{
				// Only links recorded during the loop are returned, so tags the item already had
				// but that were not in the input are left out.
				return itemEntity.ItemTags.Where(addedOrUpdatedItemTags.Contains).ToModels();
			}
		}

		return [];
	}

	public async Task DeleteItemTagsAsync(DataAccessSettings dataAccessSettings, ItemId itemId, IEnumerable<ItemTagModel> itemTagModels, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();

		if (itemTagModels.Any())
		{
			using var context = _contextFactory.Create(dataAccessSettings);

			await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

			try
			{
				cancellationToken.ThrowIfCancellationRequested();

				var itemEntity = await context.Items
					.Include(ie => ie.ItemTags)
					.ThenInclude(itemTagEntity => itemTagEntity.Tag)
					.FirstOrDefaultAsync(ie => ie.Id == itemId, cancellationToken) ?? throw new ArgumentException($"Item with ID {itemId} not found");

				// Tag ids are kept so each tag can be checked for other uses once its links are
				// gone.
				var tagIds = new List<TagId>();

				foreach (var itemTagModel in itemTagModels)
				{
					cancellationToken.ThrowIfCancellationRequested();

					var tagModel = itemTagModel.Tag ?? throw new ArgumentException("Tag cannot be null", nameof(itemTagModels));

					var itemTagEntity = itemEntity.ItemTags.FirstOrDefault(itemTagEntity =>
						itemTagEntity.Tag.Value == tagModel.Value &&
						itemTagEntity.Type == itemTagModel.Type);

					// Input with no link of exactly the same value and type is skipped, not
					// treated as an error.
					if (itemTagEntity != null)
					{
						tagIds.Add(itemTagEntity.TagId);
						context.ItemTags.Remove(itemTagEntity);
					}
				}

				// This save must come first so the AnyAsync query below, which runs against the
				// database, no longer sees the links just removed; without it every tag would
				// still look in use.
				await context.SaveChangesAsync(cancellationToken);

				// Clean up orphaned tags (tags with no associated items)
				foreach (var tagId in tagIds.Distinct())
				{
					// Removing Red/A and Red/B yields Red's id twice, and Distinct checks it once.
					cancellationToken.ThrowIfCancellationRequested();

					var hasOtherItems = await context.ItemTags
						.AnyAsync(itemTagEntity => itemTagEntity.TagId == tagId, cancellationToken);

					if (!hasOtherItems)
					{
						// No other items use this tag, remove it
						var orphanedTag = await context.Tags
							.FirstOrDefaultAsync(t => t.Id == tagId, cancellationToken);

						if (orphanedTag != null)
						{
							context.Tags.Remove(orphanedTag);
						}
					}
				}

				// The second save deletes orphaned tags; both saves share the transaction, so a
				// failure here also restores the removed links.
				await context.SaveChangesAsync(cancellationToken);
				await transaction.CommitAsync(cancellationToken);
			}
			catch
			{
				await transaction.RollbackAsync(cancellationToken);
				throw;
			}
		}
	}

	public async Task<IEnumerable<ItemTagModel>> GetItemTagsAsync(DataAccessSettings dataAccessSettings, ItemId itemId, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();

		using var context = _contextFactory.Create(dataAccessSettings);

		var itemEntity = await context.Items
			.Include(ie => ie.ItemTags)
			.ThenInclude(itemTagEntity => itemTagEntity.Tag)
			.FirstOrDefaultAsync(ie => ie.Id == itemId, cancellationToken) ?? throw new ArgumentException($"Item with ID {itemId} not found");

		// Unlike the writers, this read has no transaction and returns every link the item holds,
		// each with its tag loaded.
		return itemEntity.ItemTags.ToModels();
	}
}
