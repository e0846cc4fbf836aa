/*
 * Allows one native file drag at a time, marked by a random token: Start creates the token, passes
 * it with the file paths to WindowsWebAppDrag, and clears it when that drag reports completion or
 * throws. IsCurrentDrag lets drop handling recognise a payload carrying the active token.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;

namespace UI.Behaviors.NativeDrag;

internal static class WebAppNativeDrag
{
    internal const string TokenFormatName = "example.canopy.drag-token";

    internal static readonly DataFormat<byte[]> TokenFormat =
        DataFormat.CreateBytesPlatformFormat(TokenFormatName);

    private static string? _activeToken;

    public static bool IsCurrentDrag(byte[]? payload)
    {
        // The payload is decoded as UTF-8 and trailing NUL characters are trimmed before an exact
        // ordinal comparison; the result is false whenever no drag is active.
        return _activeToken != null
            && payload != null
            && string.Equals(
                _activeToken,
                Encoding.UTF8.GetString(payload).TrimEnd('\0'),
                StringComparison.Ordinal);
    }

    private static string BeginSession()
    {
        _activeToken = $"CanopyDrag:{Guid.NewGuid():N}";
        return _activeToken;
    }

    private static void EndSession()
    {
        _activeToken = null;
    }

    public static void Start(
        NativeWebView nativeWebView,
        IReadOnlyList<string> filePaths,
        Action<bool> completed)
    {
        // A call while a drag is active returns at once, without starting a drag or calling
        // completed.
        if (_activeToken != null) return;

        string token = BeginSession();

        try
        {
            WindowsWebAppDrag.Start(filePaths, token, releasedOutside =>
            {
                EndSession();
                completed(releasedOutside);
            });
        }
        catch
        {
            EndSession();
            throw;
        }
    }
}
