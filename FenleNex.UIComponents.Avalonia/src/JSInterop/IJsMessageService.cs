using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

/// <summary>
/// Messaging channel between .NET and JavaScript.
/// </summary>
public interface IJsMessageService
{
    /// <summary>
    /// Dispatches a JSON string received from a WebView control.
    /// </summary>
    Task DispatchAsync(string json);
}
