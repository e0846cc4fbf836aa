using System;
using System.Collections.Generic;

namespace Domain.Models;

/// <summary>
/// BackoffSchedule is read-only; MaxAttempts and the schedule are set independently here.
/// </summary>
public record FileDownloadSettings(
    int CopyBufferSize,
    int MaxAttempts,
    long ProgressByteThreshold,
    TimeSpan ProgressTimeThreshold,
    IReadOnlyList<TimeSpan> BackoffSchedule);
