/*
 * Ties a wizard window's lifetime to a license wizard flow. The flow is initialized once, when the
 * window first opens, and the window closes when the flow completes or already has an outcome.
 * Closing the window disposes the session. Each new Error object on the flow queues one call of
 * the recovery command on the UI dispatcher.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using FenleNex.Win.SharedDependencies.LicenseController.License;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

sealed class LicenseWizardDialogSession : IDisposable
{
    readonly Window _window;
    readonly ILicenseWizardLifetime _flow;
    bool _disposed;
    bool _initialized;
    LicenseWizardError? _notifiedError;

    readonly System.Windows.Input.ICommand? _recoverError;
    public LicenseWizardDialogSession(Window window, ILicenseWizardLifetime flow,
        System.Windows.Input.ICommand? recoverError = null)
    {
        _window = window;
        _flow = flow;
        _recoverError = recoverError;
        _flow.Completed += Completed;
        _flow.PropertyChanged += FlowChanged;
        window.Opened += Opened;
        window.Closed += Closed;
    }
    void Opened(object? sender, EventArgs args)
    {
        if (_disposed || _initialized) return;
        _initialized = true;
        try
        {
            _flow.Initialize();
            QueueRecovery();
            // If Initialize already produced an outcome, the window closes at once, and Closed
            // then disposes the session.
            if (!_disposed && _flow.Outcome.HasValue)
                _window.Close();
        }
        catch
        {
            // A failed Initialize still dismisses and disposes the flow before the exception is
            // rethrown.
            Dispose();
            throw;
        }
    }
    void FlowChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (string.IsNullOrEmpty(args.PropertyName)
            || args.PropertyName == nameof(ILicenseWizardLifetime.Error))
            QueueRecovery();
    }
    void QueueRecovery()
    {
        var error = _flow.Error;
        // Errors are compared by reference, so a new error object is posted even if it equals an
        // earlier one in value.
        if (_disposed || !_initialized || _recoverError is null || error is null || ReferenceEquals(error, _notifiedError)) return;
        _notifiedError = error;
        Dispatcher.UIThread.Post(() =>
        {
            // Rechecked when the posted action runs, because the session may have been disposed,
            // the flow finished or the error replaced since posting.
            if (!_disposed && !_flow.Outcome.HasValue && ReferenceEquals(_flow.Error, error) && _recoverError.CanExecute(error))
                _recoverError.Execute(error);
        });
    }
    void Completed(object? sender, LicenseWizardOutcome outcome)
    {
        if (_disposed)
            return;

        _window.Close();
    }

    void Closed(object? sender, EventArgs args) => Dispose();

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _window.Opened -= Opened;
        _window.Closed -= Closed;
        _flow.Completed -= Completed;
        _flow.PropertyChanged -= FlowChanged;
        try
        {
            _flow.Dismiss();
        }
        finally
        {
            // The flow is disposed even if Dismiss throws.
            _flow.Dispose();
        }
    }
}
