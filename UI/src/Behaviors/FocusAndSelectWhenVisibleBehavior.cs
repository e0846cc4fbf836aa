/*
 * Focuses the attached TextBox and selects all its text whenever it becomes visible: on attach if
 * it is already visible, on Loaded, and on every change of IsVisible to true. The work is posted
 * at Background priority so that layout has settled first. The box is then scrolled into view and
 * its window activated. For an HWND handle the native window also gets focus through user32,
 * before keyboard focus and selection are applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using System.Runtime.InteropServices;

namespace UI.Behaviors;


public class FocusAndSelectWhenVisibleBehavior : Behavior<TextBox> {
	[DllImport("user32.dll")]
	private static extern nint SetFocus(nint windowHandle);
	private void FocusAndSelect() {
		Dispatcher.UIThread.Post(() => {
			TextBox textBox = AssociatedObject;
			// IsEffectivelyVisible also checks ancestors, so a box inside a hidden parent is
			// skipped.
			if (textBox == null || !textBox.IsEffectivelyVisible) {
				return;
			}

			TopLevel topLevel = TopLevel.GetTopLevel(textBox);
			if (topLevel == null) {
				return;
			}

			textBox.BringIntoView();
			FocusNativeWindow(topLevel);
			textBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
			textBox.SelectAll();
		}, DispatcherPriority.Background);
	}

	private static void FocusNativeWindow(TopLevel topLevel) {
		Window window = topLevel as Window;
		if (window == null) {
			return;
		}

		window.Activate();
		IPlatformHandle handle = topLevel.TryGetPlatformHandle();
		// SetFocus is called only for an HWND handle; other handle types get only Activate.
		if (handle != null && handle.HandleDescriptor == "HWND") {
			SetFocus(handle.Handle);
		}

	}

	protected override void OnAttached() {
		base.OnAttached();
		AssociatedObject.PropertyChanged += OnPropertyChanged;
		AssociatedObject.Loaded += OnLoaded;

		// Covers a box that is already visible, for which no later IsVisible change may come.
		if (AssociatedObject.IsVisible) {
			FocusAndSelect();
		}
	}

	protected override void OnDetaching() {
		TextBox textBox = AssociatedObject;
		if (textBox != null) {
			textBox.PropertyChanged -= OnPropertyChanged;
			textBox.Loaded -= OnLoaded;
		}

		base.OnDetaching();
	}

	private void OnLoaded(object sender, RoutedEventArgs e) {
		if (AssociatedObject?.IsVisible == true) {
			FocusAndSelect();
		}
	}

	private void OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e) {
		if (e.Property == Visual.IsVisibleProperty) {
			if (AssociatedObject?.IsVisible == true) {
				FocusAndSelect();
			}
		}
	}

}
