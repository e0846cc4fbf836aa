/*
 * Two-way bridge between .NET and a NativeWebView page. InvokeAsync turns a dotted function name
 * and arguments into a script, has the bridge run it on the UI thread, and parses the JSON text it
 * returns. Messages from the page are parsed on the thread pool. InvokeMethod messages go to
 * DotNetDispatcher, and the outcome is sent back through DotNet._completeCall with the same call
 * id; every other message goes to IJsMessageService. The bridge must be marked ready before any
 * script runs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Microsoft.Extensions.Logging;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

public sealed class JSRuntime : IDisposable
{
    private readonly NativeWebViewBridge nativeWebViewBridge;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly DotNetDispatcher _dotNetDispatcher;
    private readonly IJsMessageService _jsMessageService;
    private readonly ILogger<JSRuntime> _logger;
    private bool _disposed;

    public JSRuntime(
        NativeWebViewBridge bridge,
        DotNetDispatcher dispatcher,
        IJsMessageService jsMessageService,
        ILogger<JSRuntime> logger)
    {
        nativeWebViewBridge = bridge;
        _dotNetDispatcher = dispatcher;
        _jsMessageService = jsMessageService;
        _logger = logger;

        // Subscribe using the strongly typed event
        nativeWebViewBridge.MessageReceived += OnMessageReceived;

        // The same options serialize outgoing arguments and replies and parse script results and
        // incoming messages.
        _jsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new DotNetObjectReferenceJsonConverter() }
        };

        _logger.LogDebug("JSRuntime initialized");
    }

    public ValueTask<TValue?> InvokeAsync<TValue>(string identifier, params object[] args)
        => InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    public async ValueTask<TValue?> InvokeAsync<TValue>(
        string identifier,
        CancellationToken cancellationToken = default,
        params object[] args)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (string.IsNullOrWhiteSpace(identifier))
            throw new ArgumentException("Identifier cannot be null or whitespace.", nameof(identifier));

        // The checks run in a fixed order: disposal first, then the identifier, then readiness.
        if (!nativeWebViewBridge.IsReady)
        {
            var msg = $"WebView is not ready for JavaScript invocation.";
            _logger.LogError(msg);
            throw new InvalidOperationException(msg);
        }

        cancellationToken.ThrowIfCancellationRequested();

        _logger.LogTrace("Invoking JS function: {Identifier}", identifier);

        try
        {
            var script = BuildInvocationScript(identifier, args, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            // The token is not passed to the bridge, so cancellation is honoured only before the
            // script is sent.
            var scriptResult = await nativeWebViewBridge.InvokeScriptAsync(script);

            _logger.LogTrace("JS function '{Identifier}' completed successfully", identifier);

            // An empty result, from a void function or undefined (WebKitGTK gives the text
            // "undefined"), yields default instead of a JSON parse failure.
            return string.IsNullOrEmpty(scriptResult) || scriptResult == "undefined"
                ? default
                : JsonSerializer.Deserialize<TValue?>(scriptResult, _jsonSerializerOptions);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while invoking '{Identifier}'", identifier);
            throw new InvalidOperationException($"An error occurred while invoking '{identifier}'.", ex);
        }
    }

    public ValueTask InvokeVoidAsync(string identifier, params object[] args)
        => InvokeVoidAsync(identifier, CancellationToken.None, args);

    public async ValueTask InvokeVoidAsync(
        string identifier,
        CancellationToken cancellationToken = default,
        params object[] args)
    {
        // The result is parsed as object and discarded, so the same errors as InvokeAsync apply.
        await InvokeAsync<object>(identifier, cancellationToken, args);
    }

    // Build JS that safely invokes a function with optional promise support and nested path resolution
    private string BuildInvocationScript(string identifier, object[] args, CancellationToken cancellationToken)
    {
        // The script looks up the function, rejects a non-function with an error naming the
        // identifier, and applies the arguments with a null this. It returns JSON.stringify of the
        // result, chained onto the result when that is a promise, and rethrows any error with a
        // "JS Error: " prefix.
        cancellationToken.ThrowIfCancellationRequested();

        // Arguments become a JSON array, for example {1, "a"} gives [1,"a"].
        var serializedArgs = args == null || args.Length == 0 ? "[]" : JsonSerializer.Serialize(args, _jsonSerializerOptions);

        // Return a promise that resolves to the serialized JSON string.
        // Resolve nested paths like "app.custom.method".
        return $@"
(function() {{
    try {{
        const func = {GetFunctionReference(identifier)};
        if (typeof func !== 'function') {{
            throw new Error('The identifier ""{identifier}"" does not reference a function.');
        }}
        const args = {serializedArgs};
        const result = func.apply(null, args);

        if (result && typeof result.then === 'function') {{
            return result.then(r => JSON.stringify(r)).catch(e => {{ throw e; }});
        }}

        return JSON.stringify(result);
    }} catch (error) {{
        throw new Error('JS Error: ' + error.message);
    }}
}})()";
    }

    // Safely build a JS property path from a dot-separated identifier.
    // Example: "window.app.console.log" -> window['app']['console']['log']
    private static string GetFunctionReference(string identifier)
    {
        // Each dot-separated part becomes a bracket index, empty ones included, so "a..b" gives
        // window['a']['']['b'].
        var parts = identifier.Split('.');
        var path = "window";

        foreach (var p in parts)
        {
            path = $"{path}['{p}']";
        }

        return path;
    }

    // Event handler for WebMessageReceived event; offloads parsing and handling to threadpool
    private async void OnMessageReceived(object? sender, WebMessageReceivedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Body))
            return;

        // The task is not awaited, so the handler returns at once and messages may be handled
        // concurrently and out of order; all exceptions are caught and logged inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                _logger.LogTrace("Received message from JS: {Body}", e.Body);

                var invocationRequest = JsonSerializer.Deserialize<JSInvocationMessage>(e.Body, _jsonSerializerOptions);

                // Anything else, including a body that deserializes to null, is forwarded raw; a
                // malformed body throws JsonException and is only logged.
                if (invocationRequest?.Type == "InvokeMethod")
                {
                    await HandleInvocationAsync(invocationRequest);
                }
                else
                {
                    _logger.LogTrace("Forwarding non-RPC message to JS message service");
                    await _jsMessageService.DispatchAsync(e.Body);
                }
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "Failed to parse JS message: {Body}", e.Body);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling JS invocation");
            }
        });
    }

    /// <summary>
    /// A reply is always attempted, carrying the exception message on failure.
    /// </summary>
    private async Task HandleInvocationAsync(JSInvocationMessage message)
    {
        object? result = null;
        bool success = false;
        string? errorMessage = null;

        try
        {
            // An object id selects an instance method on a tracked object; without one, the method
            // is looked up statically by assembly name.
            if (message.DotNetObjectId.HasValue)
            {
                result = await _dotNetDispatcher.InvokeInstanceAsync(
                    message.DotNetObjectId.Value,
                    message.MethodIdentifier,
                    message.Args);
            }
            else
            {
                result = await _dotNetDispatcher.InvokeStaticAsync(
                    message.AssemblyName,
                    message.MethodIdentifier,
                    message.Args);
            }

            success = true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            _logger.LogError(ex, "Method invocation failed: {MethodIdentifier}", message.MethodIdentifier);
        }

        await SendResultToJavaScriptAsync(message.CallId, success, result, errorMessage);
    }

    private async Task SendResultToJavaScriptAsync(int callId, bool success, object? result, string? errorMessage)
    {
        try
        {
            var resultJson = success
                ? JsonSerializer.Serialize(result, _jsonSerializerOptions)
                : errorMessage;

            // The result's JSON is serialized again as a JS string literal: call 7 returning 42
            // gives DotNet._completeCall(7, true, "42").
            var script = $"DotNet._completeCall({callId}, {success.ToString().ToLowerInvariant()}, {JsonSerializer.Serialize(resultJson)})";

            await nativeWebViewBridge.InvokeScriptAsync(script);

            _logger.LogTrace("Sent result to JS for callId {CallId}", callId);
        }
        catch (Exception ex)
        {
            // Send failures are only logged, so the page gets no reply for that call id.
            _logger.LogError(ex, "Error sending result to JavaScript for callId {CallId}", callId);
        }
    }

    /// <summary>
    /// Only detaches from the bridge's event; later InvokeAsync calls throw
    /// ObjectDisposedException, and repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        nativeWebViewBridge.MessageReceived -= OnMessageReceived;

        _logger.LogDebug("JSRuntime disposed");
    }
}

// Wrapper for NativeWebView with proper marshalling
public class NativeWebViewBridge : IDisposable
{
    /// <summary>
    /// Wrapped view whose WebMessageReceived events are forwarded and which runs the scripts.
    /// </summary>
    private readonly NativeWebView _webView;

    /// <summary>
    /// False until SetReady(true); while false, InvokeScriptAsync throws.
    /// </summary>
    public bool IsReady { get; private set; }

    public event EventHandler<WebMessageReceivedEventArgs>? MessageReceived;

    public NativeWebViewBridge(NativeWebView webView)
    {
        _webView = webView ?? throw new ArgumentNullException(nameof(webView));
        _webView.WebMessageReceived += OnWebMessageReceived;
    }

    public void SetReady(bool isReady)
    {
        IsReady = isReady;
    }

    public async Task<string?> InvokeScriptAsync(string script)
    {
        if (!IsReady)
            throw new InvalidOperationException("WebView is not ready");

        // Marshals onto the Avalonia UI thread and awaits the script there, so callers on any
        // thread, including the thread-pool replies, can use it.
        return await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            return await _webView.InvokeScript(script);
        });
    }

    private void OnWebMessageReceived(object? sender, WebMessageReceivedEventArgs e)
    {
        // Directly invoke handlers; body is a string, no marshalling needed
        MessageReceived?.Invoke(this, e);
    }

    public void Dispose()
    {
        // Stops forwarding page messages.
        _webView.WebMessageReceived -= OnWebMessageReceived;
    }
}
