using CommunityToolkit.Mvvm.ComponentModel;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;

/// <summary>
///     Represents a button in the alert dialog.
/// </summary>
public partial class AlertDialogButton(
  string text,
  AlertButtonStyle buttonStyle,
  Action? actionClick,
  bool closeOnClick,
  object? returnValue) : ObservableObject
{
  /// <summary>
  ///     Gets or sets the button text.
  /// </summary>
  [ObservableProperty]
  private string _text = text;

  /// <summary>
  ///     Gets or sets the style of the button.
  /// </summary>
  public AlertButtonStyle ButtonStyle { get; set; } = buttonStyle;

  /// <summary>
  ///     Gets a value indicating whether this button is the primary style.
  /// </summary>
  public bool IsPrimary => this.ButtonStyle == AlertButtonStyle.Primary;

  /// <summary>
  ///     Gets a value indicating whether this button is the destructive style.
  /// </summary>
  public bool IsDestructive => this.ButtonStyle == AlertButtonStyle.Destructive;

  /// <summary>
  ///     Gets a value indicating whether this button is the secondary style.
  /// </summary>
  public bool IsSecondary => this.ButtonStyle == AlertButtonStyle.Secondary;

  /// <summary>
  ///     Gets a value indicating whether this button is the tertiary style.
  /// </summary>
  public bool IsTertiary => this.ButtonStyle == AlertButtonStyle.Tertiary;

  /// <summary>
  ///     Gets or sets the action to execute when the button is clicked.
  /// </summary>
  public Action? ActionOnClick { get; set; } = actionClick;

  /// <summary>
  ///     Gets or sets a value indicating whether to close the dialog when the button is clicked.
  /// </summary>
  public bool CloseOnClick { get; set; } = closeOnClick;

  /// <summary>
  ///     Gets or sets the return value for the dialog.
  /// </summary>
  public object? ReturnValue { get; set; } = returnValue;
}
