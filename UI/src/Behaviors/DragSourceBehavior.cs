/*
 * Starts a drag-and-drop from the attached control once the left button is held down and moved
 * more than three pixels on either axis. One data item carries DragData, its text form, an
 * in-process marker and, if available, a file. While the drag runs, a copy of the dragged Border
 * is shown on the canvas that a DragAdornerHostBehavior supplies through SetAdornerCanvas. The
 * host moves it through UpdateAdornerPosition. The preview and the canvas are static, so all
 * instances share them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Xaml.Interactivity;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UI.Behaviors;

public class DragSourceBehavior : Behavior<Control> {
	/// <summary>
	/// Marker format that DragAdornerHostBehavior checks to recognise drags started by this
	/// behavior.
	/// </summary>
	internal static readonly DataFormat<string> DragSourceFormat = DataFormat.CreateInProcessFormat<string>("DragSource");
	internal static readonly DataFormat<object> DragObjectFormat = DataFormat.CreateInProcessFormat<object>("DragObject");
	public static readonly StyledProperty<object> DragDataProperty = AvaloniaProperty.Register<DragSourceBehavior, object>("DragData");
	public static readonly StyledProperty<string> DragFilePathProperty = AvaloniaProperty.Register<DragSourceBehavior, string>("DragFilePath");
	private static Border _dragAdorner = null;
	private static Canvas _adornerCanvas = null;
	public object DragData {
		get => GetValue(DragDataProperty);
		set => SetValue(DragDataProperty, value);
	}
	public string DragFilePath {
		get => GetValue(DragFilePathProperty);
		set => SetValue(DragFilePathProperty, value);
	}
	/// <summary>
	/// Pixels the pointer must move on the X or Y axis before a press turns into a drag.
	/// </summary>
	private const double DragThreshold = 3.0;
	private Point? _dragStartPoint = null;
	/// <summary>
	/// The press event is kept because DoDragDropAsync is started with the original pressed event
	/// args.
	/// </summary>
	private PointerPressedEventArgs _lastPressedArgs = null;

	protected override void OnAttached() {
		base.OnAttached();
		if (AssociatedObject != null) {
			AssociatedObject.PointerPressed += OnPointerPressed;
			AssociatedObject.PointerMoved += OnPointerMoved;
			AssociatedObject.PointerReleased += OnPointerReleased;
		}
	}

	protected override void OnDetaching() {
		base.OnDetaching();
		if (AssociatedObject != null) {
			AssociatedObject.PointerPressed -= OnPointerPressed;
			AssociatedObject.PointerMoved -= OnPointerMoved;
			AssociatedObject.PointerReleased -= OnPointerReleased;
		}

		RemoveDragAdorner();
	}

	private void OnPointerPressed(object sender, PointerPressedEventArgs e) {
		if (e.GetCurrentPoint(AssociatedObject).Properties.IsLeftButtonPressed) {
			_dragStartPoint = e.GetPosition(AssociatedObject);
			// Only a left-button press arms a drag.
			_lastPressedArgs = e;
		}
	}

	private async void OnPointerMoved(object sender, PointerEventArgs e) {
		if (_dragStartPoint.HasValue && _lastPressedArgs != null) {
			PointerPoint currentPoint = e.GetCurrentPoint(AssociatedObject);
			if (currentPoint.Properties.IsLeftButtonPressed && AssociatedObject != null) {
				Point currentPosition = e.GetPosition(AssociatedObject);
				// Example: press at (10,10) and move to (14,11); delta is (-4,-1), and 4 > 3, so
				// the drag starts. Moving to (12,12) gives (-2,-2), and no drag starts.
				Point delta = _dragStartPoint.Value - currentPosition;
				if (Math.Abs(delta.X) > DragThreshold || Math.Abs(delta.Y) > DragThreshold) {
					PointerPressedEventArgs pressedArgs = _lastPressedArgs;
					// Cleared before the awaits so that PointerMoved events during the drag cannot
					// start a second one.
					_dragStartPoint = null;
					_lastPressedArgs = null;

					DataTransferItem dragItem = new DataTransferItem();
					if (DragData != null) {
						dragItem.Set(DragObjectFormat, DragData);
					}

					// Text is always set, as an empty string when DragData is null, so targets
					// that accept only text, such as DropTargetBehavior, still accept the drag.
					dragItem.Set(DataFormat.Text, DragData?.ToString() ?? string.Empty);
					dragItem.Set(DragSourceFormat, "true");
					// Awaited before the DataTransfer is built so that a resolved file is part of
					// it.
					await TryAddFileAsync(dragItem);

					DataTransfer dataTransfer = new DataTransfer();
					dataTransfer.Add(dragItem);
					// A preview only appears when sender is a Border and a canvas has been
					// registered.
					CreateDragAdorner(e, sender);
					await DragDrop.DoDragDropAsync(pressedArgs, dataTransfer, DragDropEffects.Copy);
					// Runs once DoDragDropAsync completes, to take the preview off the canvas.
					RemoveDragAdorner();
				}
			}
		}
	}

	private void OnPointerReleased(object sender, PointerReleasedEventArgs e) {
		// A release before the pointer has moved past the threshold cancels the pending drag.
		_dragStartPoint = null;
		RemoveDragAdorner();
	}

	private async Task TryAddFileAsync(DataTransferItem dragItem) {
		string filePath = DragFilePath;
		if (string.IsNullOrEmpty(filePath) || AssociatedObject == null) {
			return;
		}

		IStorageProvider provider = TopLevel.GetTopLevel(AssociatedObject)?.StorageProvider;
		// DragFilePath must parse as an absolute URI; otherwise no file is added and the drag
		// carries only the other formats.
		if (provider == null || !Uri.TryCreate(filePath, UriKind.Absolute, out Uri uri)) {
			return;
		}

		IStorageFile file = await provider.TryGetFileFromPathAsync(uri);
		if (file != null) {
			dragItem.Set(DataFormat.File, file);
		}
	}

	private void CreateDragAdorner(PointerEventArgs e, object sender) {
		if (AssociatedObject == null) {
			return;
		}

		TopLevel topLevel = TopLevel.GetTopLevel(AssociatedObject);
		if (topLevel == null) {
			return;
		}

		if (sender is Border originalBorder) {
			_dragAdorner = GetDragAdornerStyling(originalBorder);
		}
		else {
			return;
		}

		Point currentPoint = e.GetPosition(topLevel);
		// The 12-pixel offset puts the preview just below and to the right of the pointer;
		// UpdateAdornerPosition uses the same offset.
		Canvas.SetLeft(_dragAdorner, currentPoint.X + 12);
		Canvas.SetTop(_dragAdorner, currentPoint.Y + 12);

		// With no canvas registered the preview is built but not shown.
		_adornerCanvas?.Children.Add(_dragAdorner);
	}

	/// <summary>
	/// Called by the host with a position relative to its panel.
	/// </summary>
	public static void UpdateAdornerPosition(Point position) {
		if (_dragAdorner != null) {
			Canvas.SetLeft(_dragAdorner, position.X + 12);
			Canvas.SetTop(_dragAdorner, position.Y + 12);
		}
	}

	public static void RemoveDragAdorner() {
		// The shared preview is cleared only when there is a canvas to remove it from.
		if (_dragAdorner != null && _adornerCanvas != null) {
			_adornerCanvas.Children.Remove(_dragAdorner);
			_dragAdorner = null;
		}
	}

	public static void SetAdornerCanvas(Canvas canvas) {
		_adornerCanvas = canvas;
	}

	/// <summary>
	/// Only a Border named "DraggableKeywordPill" with a TextBlock child gets a styled copy that
	/// shows DragData's text; any other Border gets an empty Border.
	/// </summary>
	private Border GetDragAdornerStyling(Border originalObject) {
		if (originalObject.Name == "DraggableKeywordPill" && originalObject.Child is TextBlock originalTextBlock) {
			return new Border {
				Background = originalObject.Background,
				BorderBrush = originalObject.BorderBrush,
				BorderThickness = originalObject.BorderThickness,
				CornerRadius = originalObject.CornerRadius,
				Padding = originalObject.Padding,
				IsHitTestVisible = false,
				Child = new TextBlock {
					Text = DragData?.ToString() ?? string.Empty,
					Foreground = originalTextBlock.Foreground,
					FontSize = originalTextBlock.FontSize,
				}
			};
		}

		return new Border();
	}
}
