/*
 * Makes one of an item's thumbnails its poster by copying that thumbnail file over the poster
 * file, then stores the chosen index in the repository. The file copy comes first, so a failed
 * copy leaves the stored index unchanged.
 */
using Domain.Behaviours;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessLogic.Features.Items.UpdatePosterThumbnail;

public sealed class UpdatePosterThumbnailCommandHandler(IItemRepository itemRepository) : ICommandHandler<UpdatePosterThumbnailCommand>
{
    private readonly IItemRepository _itemRepository = itemRepository;

    public async Task Handle(UpdatePosterThumbnailCommand command, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        ItemModel itemModel = command.ItemModel;

        int posterThumbnailIndex = command.PosterThumbnailIndex;

        // Both paths are derived from the item's identifier under the shared thumbnails folder;
        // the index picks the source file.
        Thumbnail thumbnail = itemModel.Identifier.GetThumbnailFilePath(AppInfo.ThumbnailsFolderPath, posterThumbnailIndex);

        Thumbnail posterThumbnail = itemModel.Identifier.GetPosterThumbnailFilePath(AppInfo.ThumbnailsFolderPath);

        // Overwrite is true so an existing poster is replaced; the blocking copy runs on the
        // thread pool and the token only stops it from starting.
        await Task.Run(() => File.Copy(thumbnail, posterThumbnail, true), cancellationToken).ConfigureAwait(false);

        // If this update fails, the poster file has already been replaced while the stored index
        // keeps its old value.
        await _itemRepository.UpdatePosterThumbnailIndexAsync(AppInfo.GetDataAccessSettings(), itemModel.Id, posterThumbnailIndex, cancellationToken).ConfigureAwait(false);
    }
}
