/*
 * Factory for a job that scans a path in a storage, optionally after other jobs.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace BusinessLogic.Jobs;

public delegate ScanJob ScanJobFactory(
    StorageRoot storageRoot,
    StorageId storageId,
    PlatformPath platformPath,
    params JobIdentifier[] jobIdentifierDependencies
);
