using Avalonia.Controls;
using Avalonia.Media.Imaging;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;

/// <summary>
/// Creates and manages both modal dialogs and standalone windows from <see cref="CustomDialog"/>.
/// Dialogs and windows live in a flat registry — useful for other components to
/// spawn/close a dialog without coupling to a polymorphic container.
/// </summary>
public interface IDialogProvider
{
    // ─── Modal dialog methods (blocking) ────────────────────────────
    /// <summary>
    /// Shows a modal dialog without return value (blocking).
    /// Returns a Task that completes when the dialog closes.
    /// </summary>
    Task ShowDialog<TViewModel>(string title, Bitmap? icon, Window owner, params object[] args);

    /// <summary>
    /// Shows a modal dialog with typed return value (blocking).
    /// Returns a Task that completes when the dialog closes with the result.
    /// </summary>
    Task<TResult?> ShowDialog<TViewModel, TResult>(string title, Bitmap? icon, Window owner, params object[] args);

    // ─── Window methods (non-blocking) ────────────────────────────────
    /// <summary>Shows a standalone window with resize handles and drag support (non-blocking).</summary>
    void ShowWindow<TViewModel>(string title, Bitmap? icon, Window owner, params object[] args);

    // ─── Registration (works for both dialogs and windows) ────────────────
    /// <summary>Registers a (TView, TViewModel) pair. Call once per pair at startup.</summary>
    void RegisterDialog<TView, TViewModel>();

    // ─── Close and Result ────────────────
    /// <summary>Sets the dialog result for the current dialog (typically in ViewModel).</summary>
    void SetResult(object? result = null);

    /// <summary>Closes the current dialog window (typically called from ViewModel).</summary>
    void CloseWindow();

    /// <summary>Closes any window/dialog by ViewModel reference (external close).</summary>
    void CloseWindow(object viewModel);

    /// <summary>Activates an existing window of the given ViewModel type if open. Returns true if found and activated.</summary>
    bool ActivateExistingWindow<TViewModel>();

    /// <summary>Gets the Window of the given ViewModel type if exists, otherwise null.</summary>
    Window? GetWindow<TViewModel>();

    /// <summary>Gets the ViewModel instance of the given type if a window is open, otherwise null.</summary>
    TViewModel? GetViewModelForExistingWindow<TViewModel>() where TViewModel : class;
}
