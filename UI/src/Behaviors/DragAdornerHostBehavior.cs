/*
 * Adds a canvas to the attached panel that sits on top and ignores hit tests, and hands it to
 * DragSourceBehavior as the shared canvas for drag previews. While a drag carrying
 * DragSourceBehavior's marker format passes over the panel, the preview follows the pointer.
 * Detaching removes the handler and the canvas.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

namespace UI.Behaviors;


public class DragAdornerHostBehavior : Behavior<Panel> {
	private Canvas _adornerCanvas;

	protected override void OnAttached() {
		base.OnAttached();
		if (AssociatedObject != null) {
			_adornerCanvas = new Canvas {
				IsHitTestVisible = false,
				ZIndex = 10000
			};

			AssociatedObject.Children.Add(_adornerCanvas);
			DragSourceBehavior.SetAdornerCanvas(_adornerCanvas);
			// The final true asks for DragOver events even after a child has marked them handled,
			// so the preview keeps tracking over drop targets.
			AssociatedObject.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
		}
	}

	protected override void OnDetaching() {
		base.OnDetaching();
		if (AssociatedObject != null && _adornerCanvas != null) {
			AssociatedObject.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
			AssociatedObject.Children.Remove(_adornerCanvas);
			_adornerCanvas = null;
		}
	}

	private void OnDragOver(object sender, DragEventArgs e) {
		if (e.DataTransfer.Contains(DragSourceBehavior.DragSourceFormat) && AssociatedObject != null) {
			DragSourceBehavior.UpdateAdornerPosition(e.GetPosition(AssociatedObject));
		}
	}
}
