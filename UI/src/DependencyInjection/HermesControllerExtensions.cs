using BusinessLogic.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;
using Settings;
using FenleNex.Win.SharedDependencies.HermesController;
using FenleNex.Win.SharedDependencies.HermesController.IHermesLogLevel;
using System;

namespace UI.DependencyInjection
{
    /// <summary>
    /// Registers both Hermes modes; the setting HermesSDKEnabled decides which one the services use.
    /// </summary>
    public static class HermesControllerExtensions
    {
        /// <summary>
        /// Adds the command-line controller as one singleton under both its class and IHermesController, and the pool of
        /// SDK controllers, holding at most HermesMaxConcurrentSdkInstances idle instances, each starting at the debug log
        /// level when HermesDebugLoggingEnabled is set.
        /// </summary>
        public static IServiceCollection AddHermesController(this IServiceCollection services)
        {
            services.AddSingleton<HermesController>();
            services.AddSingleton<IHermesController>(sp => sp.GetRequiredService<HermesController>());

            services.AddSingleton<Func<IHermesSDKController>>(sp => () =>
            {
                var hermesSDKController = new HermesSDKController(sp.GetRequiredService<ILogger<HermesSDKController>>());
                hermesSDKController.SetLogLevel(sp.GetRequiredService<ISettings>().HermesDebugLoggingEnabled ? HermesLogLevel.Debug : HermesLogLevel.Off);
                return hermesSDKController;
            });
            services.AddSingleton<ObjectPool<IHermesSDKController>>(sp => new DefaultObjectPool<IHermesSDKController>(
                new HermesSdkControllerPooledObjectPolicy(sp.GetRequiredService<Func<IHermesSDKController>>()),
                sp.GetRequiredService<ISettings>().HermesMaxConcurrentSdkInstances));

            return services;
        }
    }
}
