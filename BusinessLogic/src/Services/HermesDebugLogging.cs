using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace BusinessLogic.Services;

/// <summary>
/// Hermes parses are silent by default. Individual import paths can be marked for debug
/// logging; while such a mark is in scope the Hermes log level is raised and native
/// output may be captured.
/// </summary>
/// <remarks>
/// Marks are keyed by path (case-insensitive), so an import that was not marked never logs.
/// The scope flag <see cref="ScopeActive"/> is per asynchronous flow, so concurrent
/// paths don't interfere.
/// </remarks>
public static class HermesDebugLogging
{
    /// <summary>
    /// The byte value is ignored, so the dictionary works as a concurrent set. Marks are never
    /// removed, which keeps a marked path logged for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> MarkedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// AsyncLocal gives each async flow its own value, so a scope opened on one flow never raises
    /// logging on another.
    /// </summary>
    private static readonly AsyncLocal<bool> ScopeActive = new();

    public static bool IsScopeActive => ScopeActive.Value;

    public static void Mark(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // Marking the same path twice just overwrites the entry, so duplicates do nothing.
            MarkedPaths[path] = 0;
        }
    }

    /// <summary>Optional factory that starts capturing native output for a marked scope.</summary>
    public static Func<IDisposable>? BeginNativeCapture { get; set; }

    /// <summary>
    /// This always returns a disposable, even for paths that are not marked. Disposing it puts back
    /// the flag from before the call, so nested scopes unwind correctly and an inner unmarked scope
    /// never clears an outer mark.
    /// </summary>
    public static IDisposable BeginScopeIfMarked(string path, bool captureNativeOutput = true)
    {
        var previous = ScopeActive.Value;
        IDisposable? nativeCapture = null;

        if (MarkedPaths.ContainsKey(path))
        {
            ScopeActive.Value = true;
            // Capture only starts if a factory has been set. Without one, a marked scope still
            // raises the log level.
            nativeCapture = captureNativeOutput ? BeginNativeCapture?.Invoke() : null;
        }

        return new Restore(previous, nativeCapture);
    }

    private sealed class Restore : IDisposable
    {
        private readonly bool previous;
        private readonly IDisposable? nativeCapture;

        public Restore(bool previous, IDisposable? nativeCapture)
        {
            this.previous = previous;
            this.nativeCapture = nativeCapture;
        }

        public void Dispose()
        {
            // The flag is restored before capture is disposed. Capture is disposed only if it was
            // started.
            ScopeActive.Value = previous;
            nativeCapture?.Dispose();
        }
    }
}
