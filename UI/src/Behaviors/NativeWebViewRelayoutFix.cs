using System;
using Avalonia.Controls;

namespace UI.Behaviors;

/// <summary>
/// Subscribes to the hosting <see cref="TopLevel"/>'s scaling-changed event and
/// invalidates the web host's layout in response, so the native view is relaid out
/// at the correct bounds.
/// </summary>
internal static class NativeWebViewRelayoutFix
{
    public static void Attach(Control webViewHost)
    {
        TopLevel? topLevel = null;

        // The top level is looked up again on every load, because the host may be placed in a
        // different window. Unloaded drops the subscription so the old top level stops holding the
        // host.
        webViewHost.Loaded += (_, _) =>
        {
            topLevel = TopLevel.GetTopLevel(webViewHost);
            if (topLevel != null)
                topLevel.ScalingChanged += OnScalingChanged;
        };

        webViewHost.Unloaded += (_, _) =>
        {
            if (topLevel != null)
            {
                topLevel.ScalingChanged -= OnScalingChanged;
                topLevel = null;
            }
        };
        return;

        void OnScalingChanged(object? sender, EventArgs e)
        {
            webViewHost.InvalidateMeasure();
            webViewHost.InvalidateArrange();
        }
    }
}
