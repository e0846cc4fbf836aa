/*
 * Builds NativeWebViewViewModel instances whose runtimes receive only the JS message handler
 * registrations tied to one browser type. Each Create call filters the registrations by exact
 * BrowserType and captures the result in the runtime factory that the view model calls on every
 * initialization. All view models made by one factory share the same tracker.
 */
using Avalonia.Controls;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;

public class NativeWebViewViewModelFactory
{
    private readonly Func<NativeWebView, IEnumerable<JsMessageHandlerRegistration>, JSRuntime> _jsRuntimeFactory;
    private readonly DotNetObjectReferenceTracker _tracker;
    private readonly IEnumerable<JsMessageHandlerRegistration> _handlerRegistrations;

    public NativeWebViewViewModelFactory(
        Func<NativeWebView, IEnumerable<JsMessageHandlerRegistration>, JSRuntime> jsRuntimeFactory,
        DotNetObjectReferenceTracker tracker,
        IEnumerable<JsMessageHandlerRegistration> handlerRegistrations)
    {
        _jsRuntimeFactory = jsRuntimeFactory;
        _tracker = tracker;
        _handlerRegistrations = handlerRegistrations;
    }

    /// <summary>
    /// Uses object as the key, so it matches only registrations whose BrowserType is exactly
    /// typeof(object).
    /// </summary>
    public NativeWebViewViewModel Create(
        string? source = null,
        string? windowsWebView2UserDataFolder = null) =>
        this.Create<object>(source, windowsWebView2UserDataFolder);

    public NativeWebViewViewModel Create<TBrowser>(
        string? source = null,
        string? windowsWebView2UserDataFolder = null) =>
        Create(typeof(TBrowser), source, windowsWebView2UserDataFolder);

    public NativeWebViewViewModel Create(
        Type browserType,
        string? source = null,
        string? windowsWebView2UserDataFolder = null)
    {
        // The array is a snapshot reused for every runtime rebuild. For example, with three
        // registrations of which two name MyBrowser, Create<MyBrowser> captures those two; a type
        // with no match gets an empty array.
        var jsMessageHandlerRegistrations = _handlerRegistrations
            .Where(jsMessageHandlerRegistration => jsMessageHandlerRegistration.BrowserType == browserType)
            .ToArray();

        return new NativeWebViewViewModel(
            nativeWebView => _jsRuntimeFactory.Invoke(nativeWebView, jsMessageHandlerRegistrations),
            _tracker,
            source,
            windowsWebView2UserDataFolder);
    }
}
