/*
 * Loads the inspector panel's markup, turns taps on a storage location into view-model commands,
 * and gives keyboard focus to inline tag text boxes as they appear.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using UI.ViewModels;

namespace UI.Views;

public partial class InspectorView : UserControl
{
    public InspectorView()
    {
        InitializeComponent();
    }

    private void Location_Tapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Control control ||
            control.DataContext is not InspectorStorageViewModel vm)
            return;

        // Holding Ctrl while tapping reveals the item in the file manager; a plain tap runs the
        // file-path command.
        var command = e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control)
            ? vm.RevealInFileManagerCommand
            : vm.FilePathClickedCommand;

        if (command.CanExecute(null))
            command.Execute(null);

        // The tap is marked handled even when the command cannot run.
        e.Handled = true;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void InlineTagTextBox_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Boxes that are attached but hidden do not take focus.
        if (sender is TextBox textBox && textBox.IsVisible)
            textBox.Focus();
    }
}
