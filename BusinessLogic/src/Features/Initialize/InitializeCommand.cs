using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Initialize;

/// <summary>
/// Marker command with no data.
/// </summary>
public sealed record InitializeCommand : ICommand
{
}
