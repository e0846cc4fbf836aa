/*
 * Loads the control's XAML, then passes its control named WebView to
 * NativeWebViewRelayoutFix.Attach.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using UI.Behaviors;

namespace UI.Views;

[SuppressMessage("ReSharper", "RedundantAssignment")]
public partial class ExportPdfReportView : UserControl
{
    public ExportPdfReportView()
    {
        InitializeComponent();

        // Must follow InitializeComponent, since FindControl finds WebView only after the XAML is
        // loaded.
        NativeWebViewRelayoutFix.Attach(this.FindControl<Control>("WebView"));
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
