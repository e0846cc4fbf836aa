using BusinessLogic.Interfaces;
using Domain.Constants;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.Utilities.Metrics;

namespace BusinessLogic.Services;

/// <summary>
/// Service for PostHog feature flags and metrics
/// </summary>
public class PostHogService : IPostHogService
{
    #region Variables

    private readonly string _appName;
    private readonly string _appVersion;
    private readonly string _platform = "windows";
    /// <summary>
    /// Not used by any method in this class.
    /// </summary>
    private readonly TaskCompletionSource<bool> _initializationComplete = new();
    protected string _server = "https://account-legacy.example";

    #endregion

    /// <summary>
    /// The PostHog service constructor
    /// </summary>
    public PostHogService()
    {
        _appName = "Canopy";
        _appVersion = AppInfo.ApplicationVersion.ToString();

        // Runs from the constructor, so the server is fixed by release type before any metric is
        // initialized or sent; it replaces the legacy default set on the field.
        SetEnvironmentUrl();
    }

    #region Methods

    /// <summary>
    /// Initializes the feature flag
    /// </summary>
    public async Task InitializeFeatureFlagAsync()
    {
        // The app name, version and server captured at construction are passed here; call this
        // before sending metrics so the shared helper knows where to send them.
        await MetricHelper.Instance.InitializeMetrics(_appName, _appVersion, _server);
    }

    /// <summary>
    /// Start to log app metrics
    /// </summary>
    public void AppStartMetric()
    {
        SendMessages("general:app_start");
    }

    /// <summary>
    /// The metric for the app close event
    /// </summary>
    public void AppCloseMetric()
    {
        SendMessages("general:app_close");
    }

    /// <summary>
    /// Sends a thumbnail metric
    /// </summary>
    /// <param name="customEvent">The custom event</param>
    public void SendThumbnailMetric(string customEvent)
    {
        SendMessages($"thumbnail:{customEvent}");
    }

    /// <summary>
    /// The metadata metrics
    /// </summary>
    /// <param name="customEvent">The custom event</param>
    public void SendMetaDataMetric(string customEvent)
    {
        SendMessages($"metadata:{customEvent}");
    }

    /// <summary>
    /// The navigation metrics
    /// </summary>
    /// <param name="customEvent">The custom event</param>
    public void SendNavigationMetric(string customEvent)
    {
        SendMessages($"navigation:{customEvent}");
    }

    /// <summary>
    /// The search metrics
    /// </summary>
    /// <param name="customEvent">The custom event</param>
    public void SendSearchMetric(string customEvent)
    {
        SendMessages($"search:{customEvent}");
    }

    /// <summary>
    /// The location metrics
    /// </summary>
    /// <param name="customEvent">The custom event</param>
    public void SendLocationMetric(string customEvent)
    {
        SendMessages($"location:{customEvent}");
    }

    /// <summary>
    /// Sends the location metric with extra properties
    /// </summary>
    /// <param name="customEvent">The custom event</param>
    /// <param name="properties">The extra properties</param>
    public void SendLocationMetric(string customEvent, Dictionary<string, object> properties)
    {
        SendMessages($"location:{customEvent}", properties);
    }

    /// <summary>
    /// Sends a custom metric
    /// </summary>
    /// <param name="customEvent">The custom event</param>
    public void SendCustomMetric(string customEvent)
    {
        SendMessages(customEvent);
    }

    /// <summary>
    /// Sends the amount of files indexed
    /// </summary>
    /// <param name="amountFiles">The amount of files indexed</param>
    public void IndexedFilesMetric(int amountFiles)
    {
        // The count goes in as an "Amount" property rather than in the event name, so every count
        // shares one event.
        SendMessages("hermes:files_indexed", new Dictionary<string, object>()
        {
            ["Amount"] = amountFiles
        });
    }

    /// <summary>
    /// Every metric goes through the shared MetricHelper instance; properties stay null when the
    /// caller gives none.
    /// </summary>
    private void SendMessages(string canopyEvent, Dictionary<string, object>? properties = null)
    {
        MetricHelper.Instance.SendMessages(canopyEvent, properties);
    }

    private void SetEnvironmentUrl()
    {
        // Test and Prod share one server; any release type not listed here falls back to the dev
        // server.
        switch (AppInfo.AppReleaseType)
        {
            case ReleaseTypeEnum.ALPHA:
                _server = "https://account-stg.example";
                break;
            case ReleaseTypeEnum.BETA:
                _server = "https://account.example";
                break;
            case ReleaseTypeEnum.PRODUCTION:
                _server = "https://account.example";
                break;
            default:
                _server = "https://account-dev.example";
                break;
        }
    }

    #endregion
}
