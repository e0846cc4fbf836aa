namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

/// <summary>
/// A tracked handle to <typeparamref name="T"/> that is handed to script, which sees it as
/// {"__dotNetObject": ObjectId} and calls back through <see cref="DotNetDispatcher"/>.
/// </summary>
public sealed class DotNetObjectReference<T> : IDotNetObjectReference where T : class
{
    private readonly DotNetObjectReferenceTracker _tracker;

    internal DotNetObjectReference(DotNetObjectReferenceTracker tracker, long objectId, T value)
    {
        _tracker = tracker;
        ObjectId = objectId;
        Value = value;
    }

    public long ObjectId { get; }

    public T Value { get; }

    object IDotNetObjectReference.Value => Value;

    public void Dispose() => _tracker.Dispose(this);
}
