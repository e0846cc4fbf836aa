/*
 * Sends analytics events for app start and close, for areas such as thumbnails, metadata,
 * navigation, search and locations, and for indexed file counts; it also loads feature flags
 * asynchronously.
 */
namespace BusinessLogic.Interfaces;

public interface IPostHogService
{
    void AppStartMetric();
    void AppCloseMetric();
    void SendThumbnailMetric(string eventName);
    void SendMetaDataMetric(string eventName);
    void SendNavigationMetric(string eventName);
    void SendSearchMetric(string customEvent);
    void SendLocationMetric(string customEvent);
    void SendLocationMetric(string customEvent, Dictionary<string, object> properties);
    void SendCustomMetric(string eventName);
    void IndexedFilesMetric(int amountFiles);
    Task InitializeFeatureFlagAsync();
}
