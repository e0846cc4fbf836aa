/*
 * Makes Backspace in an empty TextBox run RemoveLastPillCommand instead of doing nothing; when the
 * box has text, Backspace edits it as usual.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using System.Windows.Input;

namespace UI.Behaviors
{
    public class SearchBoxBackspaceBehavior : Behavior<TextBox>
    {
        /// <summary>
        /// Run with a null parameter, and only when CanExecute(null) returns true.
        /// </summary>
        public static readonly StyledProperty<System.Windows.Input.ICommand?> RemoveLastPillCommandProperty =
            AvaloniaProperty.Register<SearchBoxBackspaceBehavior, System.Windows.Input.ICommand?>(nameof(RemoveLastPillCommand));

        public System.Windows.Input.ICommand? RemoveLastPillCommand
        {
            get => GetValue(RemoveLastPillCommandProperty);
            set => SetValue(RemoveLastPillCommandProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject is not null)
            {
                // Tunnel routing sees Backspace before the TextBox processes it.
                AssociatedObject.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject is not null)
            {
                AssociatedObject.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
            }
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back && AssociatedObject is not null)
            {
                // Only behave if the TextBox is empty
                if (string.IsNullOrEmpty(AssociatedObject.Text))
                {
                    if (RemoveLastPillCommand?.CanExecute(null) == true)
                    {
                        RemoveLastPillCommand.Execute(null);
                        // Handled only when the command ran; otherwise the key goes on to the
                        // TextBox unchanged, where it has no text to delete.
                        e.Handled = true;
                    }
                }
            }
        }
    }
}
