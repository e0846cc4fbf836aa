namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseSettings;

public partial class LicenseSettingsView : global::Avalonia.Controls.UserControl
{
    public LicenseSettingsView()
    {
        InitializeComponent(true); 
    }
}
