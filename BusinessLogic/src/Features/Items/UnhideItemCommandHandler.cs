/*
 * Forwards an unhide request straight to the item repository, using the application's data-access
 * settings and the command's item id.
 */
using Domain.Constants;
using Domain.Interfaces.Repositories;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessLogic.Features.Items;

public sealed class UnhideItemCommandHandler(IItemRepository repository) : ICommandHandler<UnhideItemCommand>
{
    public Task Handle(UnhideItemCommand command, CancellationToken cancellationToken = default)
    {
        // The repository task is returned without awaiting, so its result and failures pass
        // through unchanged.
        return repository.UnhideItemAsync(AppInfo.GetDataAccessSettings(), command.ItemId, cancellationToken);
    }
}
