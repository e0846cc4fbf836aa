/*
 * Creates a data template for LicenseWizardPresentation items whose content comes from
 * BuildPresentationContent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using System;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard
{
    public partial class LicenseInformationWizard : ContentControl
    {
        private static object CreatePresentationTemplate(IServiceProvider serviceProvider)
        {
            // The content factory ignores the provider passed in when content is built and uses
            // the one captured here, so every built instance gets that same provider.
            var template = new DataTemplate
            {
                DataType = typeof(LicenseWizardPresentation),
                Content = new Func<IServiceProvider, object>(_ => BuildPresentationContent(serviceProvider))
            };
            return template;
        }
    }
}
