using System;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

/// <summary>
/// A handle to a .NET object that has been passed to JavaScript.
/// </summary>
public interface IDotNetObjectReference : IDisposable
{
    /// <summary>Numeric identifier that JS uses to invoke methods on this object.</summary>
    long ObjectId { get; }

    /// <summary>The underlying .NET object instance.</summary>
    object Value { get; }
}
