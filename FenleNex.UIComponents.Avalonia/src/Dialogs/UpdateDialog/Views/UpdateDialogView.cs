/*
 * Code-behind for an Avalonia user control whose constructor loads its visual layout from the
 * paired markup.
 */
using Avalonia.Controls;
namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.UpdateDialog.Views
{
    public partial class UpdateDialogView : UserControl
    {
        public UpdateDialogView()
        {
            this.InitializeComponent();
        }
    }
}
