/*
 * Adds a tunnel-phase KeyDown handler to an input element that clears keyboard focus in its top
 * level on Escape and marks the key handled; the handler is removed on detach.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;

namespace UI.Behaviors;

public class UnfocusOnEscapeBehavior : Behavior<InputElement>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        // Tunnel routing runs this before bubble-phase handlers on descendants.
        AssociatedObject?.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    protected override void OnDetaching()
    {
        AssociatedObject?.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        base.OnDetaching();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape clears keyboard focus in the attached element's top level.
        if (e.Key == Key.Escape && !e.Handled && AssociatedObject != null)
        {
            TopLevel.GetTopLevel(AssociatedObject)?.FocusManager?.Focus(null);
            e.Handled = true;
        }
    }
}
