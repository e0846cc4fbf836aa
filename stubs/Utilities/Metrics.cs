// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): analytics; this stand-in sends nothing.
namespace FenleNex.Win.SharedDependencies.Utilities.Metrics;

public sealed class MetricHelper
{
    public static MetricHelper Instance { get; } = new();

    public Task InitializeMetrics(string applicationName, string applicationVersion, string server) => Task.CompletedTask;

    public void SendMessages(string eventName, Dictionary<string, object>? properties = null) { }
}
