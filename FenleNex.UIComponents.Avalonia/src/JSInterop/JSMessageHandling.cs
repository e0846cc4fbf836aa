/*
 * Routes non-RPC page messages to registered handlers. The JSON envelope's "message" names a
 * handler type, which is resolved from the service provider on each dispatch. The handler then
 * receives the "payload" as a raw JsonElement.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

public sealed record JsMessageHandlerRegistration(Type BrowserType, string MessageType, Type HandlerType);
public class JsMessageService(IServiceProvider serviceProvider, IEnumerable<JsMessageHandlerRegistration> handlerRegistrations) : IJsMessageService
{
    /// <summary>
    /// ToDictionary throws on a duplicate message type, so two registrations for the same type fail
    /// when this service is constructed.
    /// </summary>
    private readonly Dictionary<string, Type> _handlerTypes = handlerRegistrations.ToDictionary(registration => registration.MessageType, registration => registration.HandlerType);

    /// <summary>
    /// A null envelope or an unknown message type does nothing; parse and handler exceptions are
    /// swallowed, so the task always completes normally.
    /// </summary>
    public async Task DispatchAsync(string json)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(json);
            if (envelope == null) return;

            if (_handlerTypes.TryGetValue(envelope.Message, out var handlerType))
            {
                var handler = (IJsMessageHandler)serviceProvider.GetRequiredService(handlerType);
                await handler.HandleAsync(envelope.Payload);
            }
        }
        catch
        {
            // ignored
        }
    }

    private record Envelope(
        [property: System.Text.Json.Serialization.JsonPropertyName("message")] string Message,
        [property: System.Text.Json.Serialization.JsonPropertyName("payload")] JsonElement Payload
    );
}
