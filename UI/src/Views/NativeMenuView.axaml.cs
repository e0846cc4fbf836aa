/*
 * A user control whose constructor fills itself from its XAML markup, creating the visual content
 * declared there.
 */
using System.CodeDom.Compiler;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;

namespace UI.Views;

public partial class NativeMenuView : UserControl
{
    public NativeMenuView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// AvaloniaXamlLoader.Load(this) populates this instance from the markup tied to its type;
    /// without this call the control stays empty.
    /// </summary>
    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
