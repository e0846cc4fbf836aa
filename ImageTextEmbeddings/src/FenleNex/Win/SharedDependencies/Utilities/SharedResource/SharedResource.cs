using Microsoft.Extensions.Logging;

namespace FenleNex.Win.SharedDependencies.Utilities.SharedResource;

/// <summary>
/// Thread-safe wrapper that tracks how many consumers are using a resource and
/// disposes it after a configurable idle timeout once the last consumer releases.
/// </summary>
public sealed class SharedResource<T> : IDisposable where T : IDisposable
{
    private readonly Func<T> _factory;
    private readonly TimeSpan _idleTimeout;
    private readonly ILogger<SharedResource<T>> _logger;
    private readonly string _resourceTypeName;
    /// <summary>
    /// One lock guards the instance, lease count, idle timer and disposed flag, so Acquire,
    /// Release, the timeout callback and Dispose see a consistent state.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();
    private T? _instance;
    private int _activeLeases;
    private CancellationTokenSource? _idleTimerCts;
    private bool _disposed;

    public SharedResource(Func<T> factory, TimeSpan idleTimeout, ILogger<SharedResource<T>> logger)
    {
        _factory = factory;
        _idleTimeout = idleTimeout;
        _logger = logger;
        _resourceTypeName = typeof(T).Name;
    }

    /// <summary>
    /// Fires on the calling thread when a resource is being loaded (<c>true</c>) or finishes
    /// loading (<c>false</c>), so callers can drive a busy / loading indicator (e.g. a spinner).
    /// Subscribers are invoked synchronously within <see cref="Acquire"/> while the lock is held —
    /// they should only flip a flag / queue a repaint, never block.
    /// </summary>
    public event Action<bool>? LoadingChanged;

    /// <summary>
    /// Acquires a lease on the shared resource. Creates the resource if needed,
    /// cancels any pending idle timer. The caller MUST dispose the returned lease
    /// when done — this signals that the consumer is finished.
    /// </summary>
    public SharedResourceLease<T> Acquire()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Cancel idle timer — a consumer wants to use the resource now
            if (_idleTimerCts is not null)
            {
                _logger.LogDebug("{ResourceType}: Cancelling idle timer — new lease requested", _resourceTypeName);
                // Cancelling makes the pending unload return early, so the instance handed out
                // below is not disposed under the new lease.
                _idleTimerCts.Cancel();
                _idleTimerCts.Dispose();
                _idleTimerCts = null;
            }

            if (_instance is null)
            {
                _logger.LogDebug("{ResourceType}: Creating resource via factory", _resourceTypeName);
                LoadingChanged?.Invoke(true);
                // The factory runs while the lock is held, so concurrent Acquire calls wait
                // instead of creating a second instance; if it throws, no lease is counted and the
                // next Acquire retries.
                try { _instance = _factory(); }
                finally { LoadingChanged?.Invoke(false); }
            }

            _activeLeases++;
            _logger.LogDebug("{ResourceType}: Lease acquired, active leases: {ActiveLeases}", _resourceTypeName, _activeLeases);

            // Every lease shares the one instance; it stays alive until the count returns to zero
            // and the idle timeout passes.
            return new SharedResourceLease<T>(_instance, Release);
        }
    }

    /// <summary>
    /// Called when a lease is returned. Decrements the lease count and starts the
    /// idle timer when no consumers remain.
    /// </summary>
    private void Release()
    {
        lock (_lock)
        {
            // After Dispose the instance is already gone, so a late lease release only returns.
            if (_disposed)
                return;

            _activeLeases--;
            _logger.LogDebug("{ResourceType}: Lease released, active leases: {ActiveLeases}", _resourceTypeName, _activeLeases);

            // With two leases out, the first release leaves one and keeps the resource; only the
            // last release starts the timer.
            if (_activeLeases > 0)
                return;

            _logger.LogDebug("{ResourceType}: All leases released, starting idle timer ({IdleTimeout})", _resourceTypeName, _idleTimeout);

            // Start idle timer — resource stays loaded for potential reuse
            var cts = new CancellationTokenSource();
            _idleTimerCts = cts;
            // Fire-and-forget: the task is not awaited, and the lock is released before the delay
            // starts.
            _ = UnloadAfterTimeoutAsync(cts.Token);
        }
    }

    private async Task UnloadAfterTimeoutAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(_idleTimeout, ct);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("{ResourceType}: Idle timeout cancelled — resource was re-acquired", _resourceTypeName);
            // Timer cancelled — resource was re-acquired, do not dispose
            return;
        }

        // Re-checking under the lock covers an Acquire that cancelled the token after the delay
        // finished but before this lock was taken.
        lock (_lock)
        {
            if (ct.IsCancellationRequested)
                return;

            _logger.LogDebug("{ResourceType}: Idle timeout expired, disposing resource", _resourceTypeName);
            _instance?.Dispose();
            _instance = default;
            _idleTimerCts?.Dispose();
            _idleTimerCts = null;
        }
    }

    /// <summary>
    /// Forces immediate cleanup of all resources, cancels pending timers.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;

            _logger.LogDebug("{ResourceType}: Disposing SharedResource", _resourceTypeName);

            // Cancelling lets a pending unload task end without touching the instance disposed
            // below.
            _idleTimerCts?.Cancel();
            _idleTimerCts?.Dispose();
            _idleTimerCts = null;

            _instance?.Dispose();
            _instance = default;
        }
    }
}

public sealed class SharedResourceLease<T> : IDisposable where T : IDisposable
{
    private readonly Action _onRelease;
    private bool _disposed;

    /// <summary>The shared resource instance. Valid for the lifetime of this lease.</summary>
    public T Resource { get; }

    internal SharedResourceLease(T resource, Action onRelease)
    {
        Resource = resource;
        _onRelease = onRelease;
    }

    public void Dispose()
    {
        // A second Dispose of the same lease must not decrement the shared count again.
        if (_disposed)
            return;
        _disposed = true;
        _onRelease();
    }
}
