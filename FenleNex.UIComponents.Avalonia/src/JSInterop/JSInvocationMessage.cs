using System.Text.Json.Serialization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop
{
    /// <summary>
    /// JSON message from the page; the runtime acts only on Type "InvokeMethod", calling an
    /// instance method when DotNetObjectId is set and a static method otherwise, and echoes CallId
    /// back in its reply.
    /// </summary>
    internal sealed class JSInvocationMessage
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("callId")]
        public int CallId { get; set; }

        [JsonPropertyName("assemblyName")]
        public string? AssemblyName { get; set; }

        [JsonPropertyName("methodIdentifier")]
        public string MethodIdentifier { get; set; } = string.Empty;

        [JsonPropertyName("dotNetObjectId")]
        public long? DotNetObjectId { get; set; }

        [JsonPropertyName("args")]
        public object?[]? Args { get; set; }
    }

}
