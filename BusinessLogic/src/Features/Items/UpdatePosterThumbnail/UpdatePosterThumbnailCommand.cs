/*
 * Command choosing which numbered thumbnail of an item becomes its poster.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Items.UpdatePosterThumbnail;

public sealed record UpdatePosterThumbnailCommand(ItemModel ItemModel, int PosterThumbnailIndex) : ICommand;
