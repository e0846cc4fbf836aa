/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Diagnostics.CodeAnalysis;

namespace UI.Views;

public partial class FooterView : UserControl
{
    public FooterView()
    {
        // Named child controls stay unset until this runs.
        this.InitializeComponent();
    }
}
