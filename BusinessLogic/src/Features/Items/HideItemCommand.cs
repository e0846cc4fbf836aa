/*
 * Hides one item by passing its id and the data access settings to the repository. Nothing is
 * caught or logged here, so any failure goes straight to the caller.
 */
using Domain.Interfaces.Repositories;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using static Domain.Constants.AppInfo;

namespace BusinessLogic.Features.Items;

public sealed record HideItemCommand(ItemId ItemId) : ICommand;

public sealed class HideItemCommandHandler(IItemRepository repository) : ICommandHandler<HideItemCommand>
{
    private IItemRepository _repository = repository;

    public Task Handle(HideItemCommand command, CancellationToken cancellationToken = default)
    {
        // The repository task is returned without being awaited.
        return _repository.HideItemAsync(GetDataAccessSettings(), command.ItemId, cancellationToken);
    }
}
