/*
 * Avalonia user control code-behind; its constructor only loads the layout defined in markup.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using UI.Behaviors;

namespace UI.Views;

public partial class EditableMetadataFieldValueView : UserControl
{
    public EditableMetadataFieldValueView()
    {
        InitializeComponent();
    }
}
