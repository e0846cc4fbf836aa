/*
 * Maps view-model types to view types, builds a DialogWindow that hosts the view with the view
 * model as its DataContext, and keeps a list of open windows so they can be found, activated or
 * closed by view-model type or instance. ShowDialog waits until the window closes. With an owner
 * it shows the window modally; without one it waits in the background on an event that the Closed
 * handler signals. The typed overload reads a result that a view model stores through SetResult,
 * which also closes the dialog. _result and _dialog are single shared fields, so only the latest
 * dialog is tracked. ShowWindow opens windows without waiting and disposes their view model when
 * they close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog.ViewModels;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog.Views;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;

public class DialogProvider : IDialogProvider
{
    private readonly Dictionary<Type, Type> _mappings = new();
    /// <summary>
    /// Lookups by type take the last, most recent matching entry; lookups by instance take the
    /// first entry whose view model is the same reference.
    /// </summary>
    private readonly List<(Type ViewModelType, Window Window, object ViewModel)> _activeWindows = new();
    private object? _result;
    private DialogWindow? _dialog;
    private Window? _window;

    public void RegisterDialog<TView, TViewModel>()
    {
        // The first registration for a view-model type wins, and later duplicates are ignored.
        if (!_mappings.ContainsKey(typeof(TViewModel)))
        {
            _mappings.Add(typeof(TViewModel), typeof(TView));
        }
    }

    private (DialogWindow? dialogWindow, object? viewModel) CreateDialogWindow<TViewModel>(
        string title, Bitmap? icon, params object[] args)
    {
        if (args == null) return (null, null);
        // The dictionary indexer throws KeyNotFoundException if TViewModel was never registered.
        var viewType = _mappings[typeof(TViewModel)];
        object? viewModelInstance;
        // A ready-made view model passed as the first argument is used as is. Otherwise the
        // provider is appended as the last constructor argument, so such view models must take
        // IDialogProvider last; five arguments become six.
        if (args.FirstOrDefault() is TViewModel instance)
        {
            viewModelInstance = instance;
        }
        else
        {
            args = (args ?? Array.Empty<object>()).Concat(new object[] { this }).ToArray();
            viewModelInstance = Activator.CreateInstance(typeof(TViewModel), args);
        }

        var content = Activator.CreateInstance(viewType);
        // If the view type is not a Control, nothing is tracked and callers receive nulls.
        if (content is not Control contentControl) return (null, null);
        contentControl.DataContext = viewModelInstance;

        var viewModel = new DialogWindowViewModel(title, icon);
        var view = new DialogWindow(content);

        view.DataContext = viewModel;
        view.WindowDecorations = WindowDecorations.Full;
        view.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        if (icon != null)
        {
            view.Icon = new WindowIcon(icon);
        }

        if (viewModelInstance != null)
        {
            _activeWindows.Add((typeof(TViewModel), view, viewModelInstance));
        }
        
        return (view, viewModelInstance);
    }

    public async Task ShowDialog<TViewModel>(string title, Bitmap? icon, Window? owner,
        params object[] args)
    {
        var (dialogWindow, viewModel) = CreateDialogWindow<TViewModel>(title, icon, args);
        if (dialogWindow != null)
        {
            _dialog = dialogWindow;
            // Show() returns at once, so ownerless dialogs need this handle to wait for closing;
            // with an owner, the task from ShowDialog completes on close.
            var resetEvent = owner == null ? new ManualResetEvent(false) : null;
            if (viewModel != null)
            {
                _dialog.Closed += (s, e) =>
                {
                    _activeWindows.RemoveAll(windowInfo => windowInfo.ViewModel == viewModel);
                    // The event is only created on the ownerless path; on the owner path it is
                    // null.
                    resetEvent?.Set();
                };
            }

            if (owner == null)
            {
                _dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // The wait blocks a thread-pool thread rather than the UI thread, which stays free
                // to show and close the window.
                await Task.Run(() =>
                {
                    Dispatcher.UIThread.InvokeAsync(() => dialogWindow.Show());
                    resetEvent!.WaitOne();
                    resetEvent.Close();
                });
            }
            else
            {
                _dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                await _dialog.ShowDialog(owner);
            }
        }
    }

    public async Task<TResult?> ShowDialog<TViewModel, TResult>(string title, Bitmap? icon, Window? owner,
        params object[] args)
    {
        // Cleared first so a dialog closed without SetResult, by Escape or the close button,
        // yields default.
        _result = null;
        await ShowDialog<TViewModel>(title, icon, owner, args);

        if (_result == null)
        {
            return default;
        }

        // A direct cast comes first, then Convert.ChangeType for convertible values, so a boxed
        // int 5 requested as long gives 5L; a failed conversion returns default instead of
        // throwing.
        if (_result is TResult typedResult)
        {
            return typedResult;
        }

        try
        {
            return (TResult)Convert.ChangeType(_result, typeof(TResult));
        }
        catch
        {
            return default;
        }
    }

    public void ShowWindow<TViewModel>(string title, Bitmap? icon, Window? owner, params object[] args)
    {
        var (window, viewModel) = CreateDialogWindow<TViewModel>(title, icon, args);
        if (window == null) return;
        _window = window;
        // Unlike dialogs, windows dispose their view model when they close.
        _window.Closed += (s, e) =>
        {
            _activeWindows.RemoveAll(windowInfo => windowInfo.ViewModel == viewModel);
            if (viewModel is IDisposable disposable)
            {
                disposable.Dispose();
            }
        };
        if (owner == null)
        {
            _window.Show();
        }
        else
        {
            _window.Show(owner);
        }
    }

    public void SetResult(object? result = null)
    {
        _result = result;
        // Closes the last dialog shown, which lets its ShowDialog call complete and read _result.
        _dialog?.Close();
    }

    public void CloseWindow()
    {
        // Affects only the most recent ShowWindow window, not dialogs or earlier windows.
        _window?.Close();
        _window = null;
    }

    public void CloseWindow(object viewModel)
    {
        // With no match the default tuple has a null Window, so nothing happens.
        _activeWindows.FirstOrDefault(windowInfo => windowInfo.ViewModel == viewModel).Window?.Close();
    }

    public bool ActivateExistingWindow<TViewModel>()
    {
        var window = GetWindow<TViewModel>();
        if (window != null)
        {
            // Restores a minimized window before bringing it to the front.
            window.WindowState = WindowState.Normal;
            window.Activate();
            return true;
        }

        return false;
    }

    public Window? GetWindow<TViewModel>()
    {
        return _activeWindows.LastOrDefault(windowInfo => windowInfo.ViewModelType == typeof(TViewModel)).Window;
    }

    public TViewModel? GetViewModelForExistingWindow<TViewModel>() where TViewModel : class
    {
        var existingWindowInfo = _activeWindows.LastOrDefault(windowInfo => windowInfo.ViewModelType == typeof(TViewModel));
        return existingWindowInfo.ViewModel as TViewModel;
    }
}
