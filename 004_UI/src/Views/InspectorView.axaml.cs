using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using UI.ViewModels;

namespace UI.Views;

public partial class InspectorView : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal global::Avalonia.Controls.ItemsControl? TagItemsControl;

    public InspectorView()
    {
        InitializeComponent();
    }

    private void Location_Tapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Control control ||
            control.DataContext is not InspectorStorageViewModel vm)
            return;

        var command = e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control)
            ? vm.RevealInFileManagerCommand
            : vm.FilePathClickedCommand;

        if (command.CanExecute(null))
            command.Execute(null);

        e.Handled = true;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void InlineTagTextBox_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is TextBox textBox && textBox.IsVisible)
            textBox.Focus();
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0"), ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        global::Avalonia.Controls.INameScope? nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this); TagItemsControl = nameScope?.Find<global::Avalonia.Controls.ItemsControl>("TagItemsControl");
    }
}
