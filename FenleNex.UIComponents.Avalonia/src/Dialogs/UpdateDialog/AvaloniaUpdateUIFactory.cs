/*
 * Creates the update dialog view model for the update controller and runs work on the Avalonia UI
 * thread. The constructor stores the UI dispatcher once. Each new view model gets that same name,
 * logo, dispatcher, dialog provider and web view factory, plus the caller's WebView2 data folder.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.UpdateDialog.ViewModels;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using FenleNex.Win.SharedDependencies.UpdateController.Interfaces;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.UpdateDialog
{
    public class AvaloniaUpdateUIFactory : IUpdateUIFactory
    {
        private readonly string _applicationName;
        private readonly Bitmap _applicationLogo;
        private Dispatcher _dispatcher;
        private IDialogProvider _dialogProvider;

        private readonly NativeWebViewViewModelFactory _nativeWebViewViewModelFactory;

        public AvaloniaUpdateUIFactory(string applicationName, Bitmap applicationLogo, IDialogProvider dialogProvider, NativeWebViewViewModelFactory nativeWebViewViewModelFactory)
        {
            _applicationName = applicationName;
            _applicationLogo = applicationLogo;
            // Stored once here, so later calls from any thread still send work to the UI thread.
            _dispatcher = Dispatcher.UIThread;
            _dialogProvider = dialogProvider;
            _nativeWebViewViewModelFactory = nativeWebViewViewModelFactory;
        }

        public IUpdateUI CreateUpdateUIFactory(string windowsWebView2UserDataFolder)
        {
            // When ActivateExistingWindow returns true, no new view model is created and null is
            // returned, so callers must handle a null result.
            if (_dialogProvider.ActivateExistingWindow<UpdateDialogViewModel>())
                return null;

            return new UpdateDialogViewModel(
                _applicationName,
                _applicationLogo,
                _dispatcher,
                _dialogProvider,
                _nativeWebViewViewModelFactory,
                windowsWebView2UserDataFolder
                );
        }

        public async Task InvokeOnUIThreadAsync(System.Func<Task> action)
        {
            // Sends the action through the stored dispatcher, so callers on any thread can await
            // work done on the UI thread.
            await _dispatcher.InvokeAsync(action);
        }
    }
}
