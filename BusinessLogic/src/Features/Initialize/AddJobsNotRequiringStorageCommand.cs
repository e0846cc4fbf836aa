/*
 * Data-free command record; sending it signals its handler to queue image-embedding jobs.
 */
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Initialize;

public sealed record AddJobsNotRequiringStorageCommand : ICommand;
