/*
 * Builds the visual pieces of a license wizard content control: a template root that stacks the
 * control's content above a status panel, and data templates for LicenseWizardPresentation
 * objects. Build_1 links a presenter to the control's Content and ContentTemplate, then adds a
 * panel whose visibility, heading text and loading indicator bind to the current data context.
 * Build_2 wraps Build_3 in a FuncDataTemplate, so every build yields a fresh WizardActivationView.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard.Pages;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

public partial class LicenseInformationWizard : ContentControl
{
    private partial class XamlClosure_1
    {
        public static object Build_1(IServiceProvider serviceProvider)
        {
            // The name scope is optional; with a null provider or no scope service, the presenter
            // is still built but not registered by name.
            var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

            var root = new StackPanel();

            var contentPresenter = new ContentPresenter();
            root.Children.Add(contentPresenter);
            contentPresenter.Name = "PART_ContentPresenter";
            nameScope?.Register("PART_ContentPresenter", contentPresenter);
            // Template bindings forward the host control's Content and ContentTemplate, so
            // whatever is set on the wizard is shown here.
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

            var panel = new StackPanel();
            root.Children.Add(panel);
            panel.SetValue(Layoutable.MarginProperty, new Thickness(24, 0, 24, 12), BindingPriority.Template);
            // Plain bindings resolve against the DataContext, so the panel is hidden whenever
            // IsPanelActive is false.
            panel.Bind(Visual.IsVisibleProperty, new Binding("IsPanelActive"));

            var heading = new TextBlock();
            panel.Children.Add(heading);
            heading.Bind(TextBlock.TextProperty, new Binding("PanelHeading"));
            heading.Classes.Add("BodyRegular");

            var progressBar = new ProgressBar();
            panel.Children.Add(progressBar);
            progressBar.SetValue(ProgressBar.IsIndeterminateProperty, true, BindingPriority.Template);
            progressBar.Bind(Visual.IsVisibleProperty, new Binding("RemoteInformation.IsLoading"));
            // Reusing PanelHeading as the automation name gives assistive tools a label for the
            // indeterminate bar.
            progressBar.Bind(AutomationProperties.NameProperty, new Binding("PanelHeading"));

            return root;
        }

        public static object Build_2(IServiceProvider serviceProvider)
        {
            return new FuncDataTemplate<LicenseWizardPresentation>((_, _) => (Control)Build_3(serviceProvider));
        }

        public static object Build_3(IServiceProvider serviceProvider)
        {
            return new WizardActivationView();
        }

        public static object Build_4(IServiceProvider serviceProvider)
        {
            // Same pattern as Build_2 but delegating to Build_5; the data item and name scope
            // arguments passed to the lambda are ignored.
            return new FuncDataTemplate<LicenseWizardPresentation>((_, _) => (Control)Build_5(serviceProvider));
        }
    }
}
