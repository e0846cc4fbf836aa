/*
 * Listens for pointer presses anywhere in the window that holds the attached control. When a press
 * lands outside every TextBox, it runs ConfirmCommand. The handler goes on the top-level, or on
 * the control itself if no top-level is found, when the behavior attaches. It is set up again each
 * time the control joins a visual tree, so it follows the control into a new window. Detaching
 * removes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using System.Windows.Input;

namespace UI.Behaviors;
/// <summary>
/// A behavior that confirms an inline edit when the pointer is pressed outside a text box.
/// </summary>
public partial class ConfirmEditOnOutsideClickBehavior : Behavior<Control> {

	/// <summary>
	/// The element that currently holds the tunnel handler, kept so the handler can be removed from
	/// that same element later.
	/// </summary>
	private Control? _inputRoot;

	public static readonly StyledProperty<ICommand> ConfirmCommandProperty = AvaloniaProperty.Register<ConfirmEditOnOutsideClickBehavior, ICommand>("ConfirmCommand");
	public ICommand ConfirmCommand {
		get => GetValue(ConfirmCommandProperty);
		set => SetValue(ConfirmCommandProperty, value);
	}

	/// <inheritdoc />
	protected override void OnAttached() {
		base.OnAttached();
		if (AssociatedObject != null) {
			AssociatedObject.AttachedToVisualTree += OnAttachedToVisualTree;
			AttachToInputRoot();
		}
	}

	/// <inheritdoc />
	protected override void OnDetaching() {
		base.OnDetaching();
		if (AssociatedObject != null) {
			AssociatedObject.AttachedToVisualTree -= OnAttachedToVisualTree;
		}
		DetachFromInputRoot();
	}

	private void OnAttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e) {
		AttachToInputRoot();
	}

	private void AttachToInputRoot() {
		// Removing first stops a second registration when the control is attached to a visual tree
		// again.
		DetachFromInputRoot();
		_inputRoot = TopLevel.GetTopLevel(AssociatedObject) ?? AssociatedObject;
		// With Tunnel routing this runs on the root before the press travels down to the clicked
		// control.
		_inputRoot?.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
	}

	private void DetachFromInputRoot() {
		_inputRoot?.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
		_inputRoot = null;
	}

	private void OnPointerPressed(object sender, PointerPressedEventArgs e) {
		// A press inside any TextBox, the edit box included, leaves the edit open.
		if (e.Source is Visual sourceVisual && sourceVisual.FindAncestorOfType<TextBox>() != null) {
			return;
		}

		// If the command is null or CanExecute returns false, nothing happens.
		if (ConfirmCommand?.CanExecute(null) == true) {
			ConfirmCommand.Execute(null);
		}
	}

}
