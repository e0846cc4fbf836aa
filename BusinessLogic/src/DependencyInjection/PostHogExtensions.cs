/*
 * Registers PostHog analytics for dependency injection: one shared client built with a project key
 * and host, and the app's IPostHogService, which is also a singleton.
 */
using BusinessLogic.Interfaces;
using BusinessLogic.Services;
using Microsoft.Extensions.DependencyInjection;
using PostHog;

namespace BusinessLogic.DependencyInjection;

public static class PostHogExtensions
{
    public static IServiceCollection AddPostHog(this IServiceCollection services)
    {
        services.AddSingleton<IPostHogClient>(sp => new PostHogClient(
            new PostHogOptions
            {
                ProjectApiKey = "YOUR_POSTHOG_PROJECT_API_KEY",
                HostUrl = new Uri("https://eu.i.posthog.com"),
            })
        );
        services.AddSingleton<IPostHogService, PostHogService>();
        // Returns the same collection so that registrations can be chained.
        return services;
    }
}
