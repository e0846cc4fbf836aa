/*
 * Registers the settings implementation as a singleton ISettings, so every consumer shares one
 * instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Settings;

namespace Settings.DependencyInjection;

public static class SettingsExtensions {
  public static IServiceCollection AddSettings(this IServiceCollection services) {
    services.AddSingleton<ISettings, Settings>();
    
    return services;
  }
}
