/*
 * Sets up the update checker in two steps. AddUpdateController registers an IUpdateController
 * singleton that is built on first resolve, with a logger. InitializeUpdateController, called once
 * the provider exists, supplies the appcast feeds, the signing key, the version and the dialog UI.
 * Initialization is kept separate because it needs settings, the dialog provider and a web view
 * factory that come from the built container.
 */
using Domain.Constants;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetSparkleUpdater.Enums;
using Resources;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.UpdateDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using FenleNex.Win.SharedDependencies.UpdateController.Interfaces;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.Utilities.Logging;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using System;
using UI.Common;

namespace UI.DependencyInjection
{
    public static class UpdateControllerExtensions
    {
        /// <summary>
        /// Adds IUpdateController to the service collection without initializing it.
        /// Call InitializeUpdateController after building the service provider.
        /// </summary>
        public static IServiceCollection AddUpdateController(this IServiceCollection services)
        {
            // The framework ILogger is wrapped by AbstractLoggerFactory before it is handed to the
            // controller.
            services.AddSingleton<IUpdateController>(sp =>
            {
                var logger = AbstractLoggerFactory.Create<IUpdateController>(
                    sp.GetRequiredService<ILogger<IUpdateController>>()
                );
                return new FenleNex.Win.SharedDependencies.UpdateController.UpdateController(logger);
            });

            return services;
        }

        /// <summary>
        /// Initializes the IUpdateController with the specified settings.
        /// Must be called after building the service provider.
        /// </summary>
        public static void InitializeUpdateController(
            this ISettingsProvider settingsProvider,
            IDialogProvider dialogProvider,
            IUpdateController updateController,
            NativeWebViewViewModelFactory nativeWebViewViewModelFactory,
            string windowsWebView2UserDataFolder)
        {
            var alternativeUpdateLocation = settingsProvider.GetValue<string>("AlternativeUpdateLocation");
            // An AlternativeUpdateLocation setting overrides both feeds. Otherwise the
            // BetaUpdatesEnabled setting picks the feed for appCastUrl, while appcastDevUrl
            // follows the build's own release type. For example, a stable build with beta updates
            // enabled gets the beta feed as appCastUrl and the stable feed as appCastDevUrl.
            string appCastUrl = alternativeUpdateLocation ?? (settingsProvider.GetValue<bool>("BetaUpdatesEnabled") ? Constants.SPARKLE_APPCAST_BETA : Constants.SPARKLE_APPCAST);
            string appcastDevUrl = alternativeUpdateLocation ?? (AppInfo.AppReleaseType == ReleaseTypeEnum.BETA ? Constants.SPARKLE_APPCAST_BETA : Constants.SPARKLE_APPCAST);
            var updateUIFactory = new AvaloniaUpdateUIFactory("Canopy", null, dialogProvider, nativeWebViewViewModelFactory);
            // The same name string is given to the UI factory above and to the controller.
            updateController.Initialize(
                appName: "Canopy",
                appReleaseType: AppInfo.AppReleaseType,
                appCastUrl: appCastUrl,
                appCastDevUrl: appcastDevUrl,
                publicKey: Constants.SPARKLE_PUB_KEY,
                currentVersion: AppInfo.ApplicationVersion,
                settingsProvider: settingsProvider,
                updateUIFactory: updateUIFactory,
                securityMode: SecurityMode.OnlyVerifySoftwareDownloads,
                windowsWebView2UserDataFolder: windowsWebView2UserDataFolder
            );
        }
    }
}
