/*
 * Keeps the attached control's context menu DataContext equal to the control's own DataContext. It
 * copies the value on attach and again whenever the control's DataContext or ContextMenu property
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;

namespace UI.Behaviors;

public class ContextMenuDataContextBehavior : Behavior<Control> {

	protected override void OnAttached() {
		base.OnAttached();
		if (AssociatedObject != null) {
			AssociatedObject.PropertyChanged += OnPropertyChanged;
			ApplyDataContext();
		}
	}

	protected override void OnDetaching() {
		base.OnDetaching();
		if (AssociatedObject == null) {
			return;
		}

		AssociatedObject.PropertyChanged -= OnPropertyChanged;
	}

	private void OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e) {
		if (e.Property == StyledElement.DataContextProperty || e.Property == Control.ContextMenuProperty) {
			ApplyDataContext();
		}
	}

	private void ApplyDataContext() {
		// With no menu set nothing is copied; a menu assigned later is picked up by the
		// ContextMenu property-change check.
		if (AssociatedObject?.ContextMenu != null) {
			AssociatedObject.ContextMenu.DataContext = AssociatedObject.DataContext;
		}
	}

}
