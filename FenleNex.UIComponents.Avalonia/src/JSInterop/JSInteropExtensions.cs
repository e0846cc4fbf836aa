/*
 * Registers the JS interop services: a singleton reference tracker and dispatcher, a factory that
 * builds one JSRuntime per NativeWebView, and the view model factory. AddJsMessageHandler adds a
 * transient handler together with a registration that maps a message type to it.
 */
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

public static class JSInteropExtensions
{
    public static IServiceCollection AddJSInterop(this IServiceCollection services)
    {
        services.AddSingleton<DotNetObjectReferenceTracker>();
        services.AddSingleton<DotNetDispatcher>();
        // The logger, which falls back to NullLogger, and the dispatcher are resolved once, when
        // the factory itself is first resolved. Each call then builds a new bridge and a new
        // message service, and marks the bridge ready before the runtime exists, so the runtime's
        // readiness check passes from the start.
        services.AddSingleton<Func<global::Avalonia.Controls.NativeWebView, IEnumerable<JsMessageHandlerRegistration>, JSRuntime>>(provider =>
        {
            var logger = provider.GetService<ILogger<JSRuntime>>() ?? NullLogger<JSRuntime>.Instance;
            var dispatcher = provider.GetRequiredService<DotNetDispatcher>();
            return (webView, handlerRegistrations) =>
            {
                var bridge = new NativeWebViewBridge(webView);
                var jsMessageService = new JsMessageService(provider, handlerRegistrations);
                bridge.SetReady(true);
                return new JSRuntime(bridge, dispatcher,jsMessageService, logger);
            };
        });
        services.AddSingleton<NativeWebViewViewModelFactory>();
        return services;
    }
    public static IServiceCollection AddJsMessageHandler<TBrowser, THandler>(this IServiceCollection services, string messageType) where THandler : class, IJsMessageHandler
    {
        services.AddTransient<THandler>();
        // The handler is resolved from the provider by its type each time a matching message
        // arrives.
        services.AddSingleton(new JsMessageHandlerRegistration(typeof(TBrowser), messageType, typeof(THandler)));
        return services;
    }

}
