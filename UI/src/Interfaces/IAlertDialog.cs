/*
 * A factory whose Create method returns an AlertDialog instance.
 */
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;

namespace UI.Interfaces
{
    public interface IAlertDialog
    {
        AlertDialog Create();
    }
}
