/*
 * Clears keyboard focus when Escape is pressed inside the attached element and marks the key
 * handled, so no later handler acts on it.
 */
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace UI.Behaviors
{
    public class UnfocusOnEscapeBehavior : Behavior<InputElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            // Tunnel routing runs this before the focused child sees the key; the handler is
            // removed again in OnDetaching.
            AssociatedObject?.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        }

        protected override void OnDetaching()
        {
            AssociatedObject?.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
            base.OnDetaching();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && !e.Handled && AssociatedObject is not null)
            {
                if (TopLevel.GetTopLevel(AssociatedObject) is { FocusManager: { } focusManager })
                {
                    // Focusing null leaves no element focused; with no top level or focus manager,
                    // the key stays unhandled.
                    focusManager.Focus(null, NavigationMethod.Unspecified, KeyModifiers.None);
                    e.Handled = true;
                }
            }
        }
    }
}
