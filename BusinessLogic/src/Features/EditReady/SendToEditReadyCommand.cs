/*
 * Command carrying the platform paths to send to edit-ready.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.EditReady;

public sealed record SendToEditReadyCommand(IEnumerable<PlatformPath> PlatformPaths) : ICommand;
