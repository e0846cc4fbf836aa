/*
 * Lets the attached TextBox accept drops that carry text. The dropped text is added after the
 * existing contents with one space between, and the caret moves to the end. Drags without text
 * show no drop effect.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

namespace UI.Behaviors;


public class DropTargetBehavior : Behavior<TextBox> {
	protected override void OnAttached() {
		base.OnAttached();
		if (AssociatedObject != null) {
			DragDrop.SetAllowDrop(AssociatedObject, true);
			AssociatedObject.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
			AssociatedObject.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
		}
	}

	protected override void OnDetaching() {
		base.OnDetaching();
		if (AssociatedObject != null) {
			AssociatedObject.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
			AssociatedObject.RemoveHandler(DragDrop.DropEvent, OnDrop);
		}
	}

	private void OnDragOver(object sender, DragEventArgs e) {
		if (e.DataTransfer.Contains(DataFormat.Text)) {
			// Copy matches the only effect DragSourceBehavior offers.
			e.DragEffects = DragDropEffects.Copy;
		}
		else {
			e.DragEffects = DragDropEffects.None;
		}
	}

	private async void OnDrop(object sender, DragEventArgs e) {
		if (AssociatedObject != null && e.DataTransfer.Contains(DataFormat.Text)) {
			string text = e.DataTransfer.TryGetText();
			if (!string.IsNullOrEmpty(text)) {
				// Example: "red" with "blue" dropped on it becomes "red blue"; an empty box simply
				// gets "blue".
				if (!string.IsNullOrEmpty(AssociatedObject.Text)) {
					AssociatedObject.Text += $" {text}";
				}
				else {
					AssociatedObject.Text = text;
				}

				// Puts the caret after the added text.
				AssociatedObject.CaretIndex = AssociatedObject.Text?.Length ?? 0;
			}
		}
	}
}
