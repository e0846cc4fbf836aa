/*
 * Hosts a native web view and forwards its events to a NativeWebViewViewModel taken from
 * DataContext. On load the view gives the control to the view model and starts navigation. After
 * each successful navigation it rebuilds the JS runtime, and before each navigation it lets the
 * view model cancel. When the web view asks for its environment, the view applies the dev-tools
 * flag and, on WebView2, a user data folder. If DataContext is some other object, only the
 * dev-tools flag is applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using System;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;

/// <summary>
/// Native WebView view for hybrid applications with JavaScript communication capabilities
/// </summary>
public partial class NativeWebViewView : UserControl
{
    /// <summary>
    /// Read only inside NativeWebView_EnvironmentRequested, so its value at that moment is what the
    /// web view receives.
    /// </summary>
    public static readonly StyledProperty<bool> EnableDevToolsProperty =
        AvaloniaProperty.Register<NativeWebViewView, bool>(nameof(EnableDevTools));

    public bool EnableDevTools
    {
        get => GetValue(EnableDevToolsProperty);
        set => SetValue(EnableDevToolsProperty, value);
    }

    public NativeWebViewView()
    {
        InitializeComponent();
    }

    private void NativeWebView_Loaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is NativeWebViewViewModel viewModel)
        {
            viewModel.SetNativeWebView(NativeWebViewControl);
            viewModel.SetNativeWebViewSource();
        }
    }

    /// <summary>
    /// Failed navigations skip initialization and leave the current runtime as it is; exceptions
    /// from InitializeJSRuntime are caught inside it, which keeps this async void handler from
    /// throwing.
    /// </summary>
    private async void NativeWebView_NavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        if (DataContext is NativeWebViewViewModel viewModel && e.IsSuccess)
        {
            await viewModel.InitializeJSRuntime();
        }
    }

    private void NativeWebView_NavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        if (DataContext is NativeWebViewViewModel viewModel)
        {
            viewModel.HandleNavigationStarting(e);
        }
    }

    private void NativeWebView_EnvironmentRequested(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        e.EnableDevTools = EnableDevTools;

        // The folder is applied only for WebView2 arguments and only when the view model supplied
        // a non-null path; otherwise the environment keeps its default.
        if (e is WindowsWebView2EnvironmentRequestedEventArgs wv2
            && DataContext is NativeWebViewViewModel vm
            && vm.WindowsWebView2UserDataFolder is { } userDataFolder)
        {
            wv2.UserDataFolder = userDataFolder;
        }
    }
}
