/*
 * Parameterless command that triggers shutdown of background work and storage.
 */
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Deinitialize;

public sealed record DeinitializeCommand : ICommand;
