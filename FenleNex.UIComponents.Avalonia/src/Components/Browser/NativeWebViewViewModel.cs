/*
 * Holds the state behind one native web view: the control, a target address, an optional
 * navigation filter and an optional callback run after initialization. The view calls
 * SetNativeWebView and then SetNativeWebViewSource on load, HandleNavigationStarting for each
 * navigation, and InitializeJSRuntime after each successful one. IsNativeWebViewReady is cleared
 * whenever a source is applied and becomes true only once the runtime, the embedded script and the
 * callback have all succeeded.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;

public partial class NativeWebViewViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Called once per successful navigation with the attached control to build a fresh runtime.
    /// </summary>
    private readonly Func<NativeWebView, JSRuntime> _jsRuntimeFactory;
    private readonly DotNetObjectReferenceTracker _dotNetObjectReferenceTracker;
    /// <summary>
    /// Null until the first InitializeJSRuntime, so JSRuntime returns null before then.
    /// </summary>
    private JSRuntime _jsRuntime;
    /// <summary>
    /// Kept so that an address given before the control exists is navigated to when the view loads.
    /// </summary>
    private string? _source;
    private Func<Task>? _onInitialized;
    private Func<Uri, bool>? _navigationFilter;

    [ObservableProperty]
    public partial bool IsNativeWebViewReady { get; set; }
    public NativeWebView? NativeWebView { get; private set; }
    public JSRuntime JSRuntime => _jsRuntime;
    public DotNetObjectReferenceTracker DotNetObjectReferenceTracker => _dotNetObjectReferenceTracker;
    internal string? WindowsWebView2UserDataFolder { get; }

    public NativeWebViewViewModel(
        Func<NativeWebView, JSRuntime> jsRuntimeFactory,
        DotNetObjectReferenceTracker dotNetObjectReferenceTracker,
        string? source = null,
        string? windowsWebView2UserDataFolder = null)
    {
        _jsRuntimeFactory = jsRuntimeFactory;
        _dotNetObjectReferenceTracker = dotNetObjectReferenceTracker;
        _source = source;
        WindowsWebView2UserDataFolder = windowsWebView2UserDataFolder;
    }

    internal void SetNativeWebView(NativeWebView nativeWebView)
    {
        NativeWebView = nativeWebView ?? throw new ArgumentNullException(nameof(nativeWebView));
    }

    /// <summary>
    /// Stores the address even when no control is attached yet; the parameterless overload then
    /// applies it on load.
    /// </summary>
    public void SetNativeWebViewSource(string? uriString)
    {
        _source = uriString;

        if (NativeWebView == null) return;

        // Cleared before navigating so that consumers wait for the next InitializeJSRuntime.
        IsNativeWebViewReady = false;
        NativeWebView.Source = new Uri(_source!);
    }

    internal void SetNativeWebViewSource()
    {
        if (NativeWebView == null || _source == null) return;

        IsNativeWebViewReady = false;
        NativeWebView.Source = new Uri(_source);
    }

    public void SetOnInitialized(Func<Task>? onInitialized)
    {
        _onInitialized = onInitialized;
    }

    public void SetNavigationFilter(Func<Uri, bool>? navigationFilter)
    {
        _navigationFilter = navigationFilter;
    }

    internal void HandleNavigationStarting(WebViewNavigationStartingEventArgs e)
    {
        // The navigation is cancelled only when the filter returns false; with no filter the
        // comparison is null == false, which is false, so the navigation proceeds.
        if (e.Request != null && _navigationFilter?.Invoke(e.Request) == false)
        {
            e.Cancel = true;
        }
    }

    internal async Task InitializeJSRuntime()
    {
        if (NativeWebView == null) return;

        try
        {
            // The previous runtime is released first, and a failure while disposing it is ignored
            // so that it cannot block the new runtime.
            try { _jsRuntime?.Dispose(); } catch { }
            _jsRuntime = _jsRuntimeFactory.Invoke(NativeWebView);

            // Re-run on every navigation because injected script belongs to the loaded page.
            var avaloniaJsContent = await GetAvaloniaJsContent();
            if (!string.IsNullOrEmpty(avaloniaJsContent))
            {
                await NativeWebView.InvokeScript(avaloniaJsContent);
            }

            // The callback is awaited before the ready flag is set, so a callback that throws
            // leaves the view not ready.
            if (_onInitialized != null)
            {
                await _onInitialized.Invoke();
            }

            IsNativeWebViewReady = true;
        }
        catch
        {
            // A failure at any step (factory, script or callback) is swallowed and reported only
            // through the flag.
            IsNativeWebViewReady = false;
        }
    }

    /// <summary>
    /// Only the runtime is disposed; the tracker passed to the constructor is not disposed here.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _jsRuntime?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Returns null when the resource is missing or cannot be read, which makes InitializeJSRuntime
    /// skip script injection.
    /// </summary>
    private static async Task<string?> GetAvaloniaJsContent()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Must equal the manifest name of the embedded file exactly, or
            // GetManifestResourceStream returns null.
            var resourceName = "FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser.avalonia.js";

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return null;

            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync();
        }
        catch
        {
            return null;
        }
    }
}
