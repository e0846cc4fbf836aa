/*
 * Defines a wizard content control that owns one view model and can present it as a trial-license
 * alert. The constructor creates the view model and makes it the control's data context before
 * loading its markup. A static template builds the alert in code: two titles, a status message and
 * a column of action buttons. These elements bind by property name to the view model, so the flags
 * and commands set on it decide which elements show and what each button does.
 */
using System;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenleNex;
using static FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization.Localized;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard
{
    public partial class LicenseInformationWizard : ContentControl
    {
        /// <summary>
        /// Returns the same instance the constructor set as DataContext. There is no setter, so
        /// callers configure the wizard by changing this object's properties rather than replacing
        /// it.
        /// </summary>
        public ViewModel ProductInformation
        {
            get => _viewModel;
        }

        private ViewModel _viewModel;

        /// <summary>
        /// The lambda ignores both the model and the scope. Each use builds a fresh control tree
        /// whose binding paths resolve against the data context that tree receives, normally a
        /// ViewModel.
        /// </summary>
        public static FuncDataTemplate<ViewModel> TrialAlertTemplate { get; } =
            new FuncDataTemplate<ViewModel>((model, scope) => BuildTrialAlert());

        public LicenseInformationWizard()
        {
            this._viewModel = new ViewModel();
            // The data context is assigned before InitializeComponent so that bindings declared in
            // the loaded markup find the view model as soon as they are created.
            this.DataContext = this._viewModel;

            InitializeComponent();
        }

        private static Control BuildTrialAlert()
        {
            var welcomeTitle = new TextBlock { Text = TrialWelcomeTitle };
            welcomeTitle.Classes.Add("AlertTitle");
            // The "!" prefix negates the bound bool, so this title and the expired title below are
            // never shown together: exactly one is visible for any value of IsExpiredActivation.
            welcomeTitle.Bind(TextBlock.IsVisibleProperty, new Binding("!IsExpiredActivation"));
            welcomeTitle.TextWrapping = TextWrapping.Wrap;

            var expiredTitle = new TextBlock { Text = TrialExpiredTitle };
            expiredTitle.Classes.Add("AlertTitle");
            expiredTitle.Bind(TextBlock.IsVisibleProperty, new Binding("IsExpiredActivation"));
            expiredTitle.TextWrapping = TextWrapping.Wrap;

            var message = new TextBlock();
            message.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
            message.Classes.Add("AlertMessage");
            message.TextWrapping = TextWrapping.Wrap;

            var textPanel = new StackPanel { Spacing = 12d };
            textPanel.Children.Add(welcomeTitle);
            textPanel.Children.Add(expiredTitle);
            textPanel.Children.Add(message);

            var content = new DockPanel();
            content.Classes.Add("AlertContent");
            content.Children.Add(textPanel);

            var customActionButton = new Button();
            customActionButton.Bind(Button.CommandProperty, new Binding("CustomActionCommand"));
            customActionButton.Classes.Add("AlertButton");
            customActionButton.Classes.Add("AlertPrimary");
            customActionButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The custom action button appears only while IsTrialCountdown is true. Its caption
            // and command both come from the view model.
            customActionButton.Bind(Button.IsVisibleProperty, new Binding("IsTrialCountdown"));
            customActionButton.Bind(Button.ContentProperty, new Binding("CustomActionText"));

            var activateButton = new Button();
            activateButton.Bind(Button.CommandProperty, new Binding("ProceedCommand"));
            activateButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            activateButton.Classes.Add("AlertButton");
            // The two class bindings take opposite conditions, so the activate button is styled
            // primary only when the trial has expired and secondary otherwise.
            activateButton.BindClass("AlertPrimary", new Binding("IsExpiredActivation"), null);
            activateButton.BindClass("AlertSecondary", new Binding("!IsExpiredActivation"), null);
            activateButton.Content = TrialAlertActivate;

            var buyLicenseButton = new Button();
            buyLicenseButton.Bind(Button.CommandProperty, new Binding("BuyLicenseCommand"));
            // Visibility follows whether a command is set. With BuyLicenseCommand null, IsNotNull
            // yields false and the button is hidden.
            buyLicenseButton.Bind(Button.IsVisibleProperty, new Binding("BuyLicenseCommand") { Converter = ObjectConverters.IsNotNull });
            buyLicenseButton.Classes.Add("AlertButton");
            buyLicenseButton.Classes.Add("AlertSecondary");
            buyLicenseButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            buyLicenseButton.Content = TrialAlertBuyLicense;

            var quitButton = new Button();
            quitButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
            quitButton.Classes.Add("AlertButton");
            quitButton.Classes.Add("AlertTertiary");
            quitButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            quitButton.Content = TrialAlertQuit;

            // Children are stacked top-down in this order: custom action, activate, buy, quit.
            var buttonPanel = new StackPanel { Spacing = 6d };
            buttonPanel.Children.Add(customActionButton);
            buttonPanel.Children.Add(activateButton);
            buttonPanel.Children.Add(buyLicenseButton);
            buttonPanel.Children.Add(quitButton);

            var layout = new StackPanel { Width = 228d, Spacing = 20d };
            layout.Children.Add(content);
            layout.Children.Add(buttonPanel);

            var container = new Border();
            container.Classes.Add("AlertContainer");
            container.Child = layout;
            return container;
        }

        public partial class ViewModel : ObservableObject
        {
            [ObservableProperty] private string _statusMessage;
            [ObservableProperty] private ICommand _proceedCommand;
            [ObservableProperty] private ICommand _cancelCommand;
            [ObservableProperty] private ICommand _customActionCommand;
            [ObservableProperty] private ICommand _buyLicenseCommand;

            [ObservableProperty] private bool _isTrialActivation;
            /// <summary>
            /// IsTrialCountdown and IsExpiredActivation drive the alert's visible titles, its
            /// visible buttons and the activate button's styling.
            /// </summary>
            [ObservableProperty] private bool _isTrialCountdown;
            [ObservableProperty] private bool _isExpiredActivation;
            [ObservableProperty] private string _customActionText;
        }
    }
}
