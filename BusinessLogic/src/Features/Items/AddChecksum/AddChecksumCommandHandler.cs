/*
 * Builds one hashing job from the command's storage and item through the injected factory and adds
 * it to the job manager.
 */
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessLogic.Features.Items.AddChecksum;

public sealed class AddChecksumCommandHandler(IJobManager jobManager, HashingJobFactory hashingJobFactory) : ICommandHandler<AddChecksumCommand>
{
    private IJobManager _jobManager = jobManager;

    private HashingJobFactory _hashingJobFactory = hashingJobFactory;

    public async Task Handle(AddChecksumCommand command, CancellationToken cancellationToken = default)
    {
        // Cancellation is only checked here; once AddJob is called the token plays no further
        // part.
        cancellationToken.ThrowIfCancellationRequested();

        HashingJob job = _hashingJobFactory(command.Storage, command.Item);

        await _jobManager.AddJob(job).ConfigureAwait(false);
    }
}
