using System.Text.Json;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

/// <summary>
/// Handles an incoming message of a specific kind from JavaScript.
/// </summary>
public interface IJsMessageHandler
{
    /// <summary>Called when a message of the registered kind arrives.</summary>
    /// <param name="payload">The full JSON payload object.</param>
    Task HandleAsync(JsonElement payload);
}
