using System.Collections.Concurrent;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

/// <summary>
/// Hands out unique ids for objects passed to script and keeps id → object until the reference is
/// disposed.
/// </summary>
public sealed class DotNetObjectReferenceTracker
{
    private readonly ConcurrentDictionary<long, IDotNetObjectReference> _references = new();
    private long _nextId;

    public DotNetObjectReference<T> Create<T>(T value) where T : class
    {
        ArgumentNullException.ThrowIfNull(value);
        var reference = new DotNetObjectReference<T>(this, Interlocked.Increment(ref _nextId), value);
        _references[reference.ObjectId] = reference;
        return reference;
    }

    public bool TryGet(long objectId, out IDotNetObjectReference? reference) =>
        _references.TryGetValue(objectId, out reference);

    public void Dispose(IDotNetObjectReference? reference)
    {
        if (reference != null)
            _references.TryRemove(reference.ObjectId, out _);
    }
}
