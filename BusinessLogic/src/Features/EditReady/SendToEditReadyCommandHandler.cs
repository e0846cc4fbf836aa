/*
 * Handler for the edit-ready command. Its Handle method returns as soon as it is called and does
 * no work on the given paths or with the injected services.
 */
using BusinessLogic.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using Microsoft.Extensions.Logging;

namespace BusinessLogic.Features.EditReady;

public sealed class SendToEditReadyCommandHandler(IStorageService _storageService,
                                                   ILogger<SendToEditReadyCommandHandler> logger) : ICommandHandler<SendToEditReadyCommand>
{
  public async Task Handle(SendToEditReadyCommand command, CancellationToken cancellationToken = default)
  {
  }
}
