/*
 * Holds the title and optional icon bound by the dialog frame, wrapping the bitmap in a
 * WindowIcon.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog.ViewModels;

public class DialogWindowViewModel
{
    public string Title { get; private set; }
    public WindowIcon? Icon { get; private set; }
    public DialogWindowViewModel()
    {
        Title = string.Empty;
        Icon = null;
    }
    public DialogWindowViewModel(string title, Bitmap? icon)
    {
        Title = title;
        Icon = icon is null ? null : new WindowIcon(icon);
    }
}
