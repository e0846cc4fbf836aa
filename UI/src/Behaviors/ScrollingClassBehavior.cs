/*
 * Adds the "scrolling" style class to a ScrollViewer while its offset changes and removes it once
 * no scrolling has happened for one second. A DispatcherTimer is restarted on every scroll and
 * removes the class when it finally ticks.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using System;

namespace UI.Behaviors;

public class ScrollingClassBehavior : Behavior<ScrollViewer>
{
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(1);

    private DispatcherTimer? _timer;

    protected override void OnAttached()
    {
        base.OnAttached();

        if (AssociatedObject == null)
            return;

        AssociatedObject.ScrollChanged += OnScrollChanged;

        _timer = new DispatcherTimer
        {
            Interval = IdleTimeout
        };

        _timer.Tick += OnIdleTimeout;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        if (AssociatedObject != null)
        {
            AssociatedObject.ScrollChanged -= OnScrollChanged;
        }

        if (_timer != null)
        {
            _timer.Stop();
            _timer.Tick -= OnIdleTimeout;
            _timer = null;
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (AssociatedObject == null || _timer == null)
            return;

        // Extent or viewport changes that leave the offset unchanged do not count as scrolling.
        if (e.OffsetDelta.X == 0 && e.OffsetDelta.Y == 0)
            return;

        if (!AssociatedObject.Classes.Contains("scrolling"))
        {
            AssociatedObject.Classes.Add("scrolling");
        }

        // Stop then Start restarts the full one-second wait, so the class stays as long as scroll
        // events keep arriving.
        _timer.Stop();
        _timer.Start();
    }

    private void OnIdleTimeout(object? sender, EventArgs e)
    {
        // Stopping makes the timer tick only once per idle period.
        _timer?.Stop();
        AssociatedObject?.Classes.Remove("scrolling");
    }
}
