// Stand-in for the PostHog analytics client (PostHog NuGet package), which is not served here: a plain client that sends nothing.
namespace PostHog;

/// <summary>The analytics client the program registers.</summary>
public interface IPostHogClient;

/// <summary>Connection settings of the client.</summary>
public class PostHogOptions
{
    public string? ProjectApiKey { get; set; }

    public Uri? HostUrl { get; set; }
}

/// <summary>Keeps its options; sends no events.</summary>
public class PostHogClient : IPostHogClient
{
    public PostHogClient(PostHogOptions options)
    {
    }
}
