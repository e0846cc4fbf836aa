using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;
using System.Collections.ObjectModel;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.ViewModels;

/// <summary>
/// View model for the alert dialog.
/// </summary>
public partial class AlertDialogViewModel : ObservableObject
{
  /// <summary>
  ///     Gets or sets the dialog title.
  /// </summary>
  [ObservableProperty]
  private string _title = string.Empty;

  /// <summary>
  ///     Gets or sets the dialog description.
  /// </summary>
  [ObservableProperty]
  private string _description = string.Empty;

  /// <summary>
  ///     Gets or sets the logo image.
  /// </summary>
  [ObservableProperty]
  private Bitmap? _logo;

  /// <summary>
  ///     Gets or sets the banner image.
  /// </summary>
  [ObservableProperty]
  private Bitmap? _bannerImage;

  /// <summary>
  ///     Gets the collection of buttons.
  /// </summary>
  public ObservableCollection<AlertDialogButton> Buttons { get; } = new();

  /// <summary>
  ///     Gets or sets a value indicating whether the opt-out checkbox is visible.
  /// </summary>
  [ObservableProperty]
  private bool _isOptOutVisible;

  /// <summary>
  ///     Gets or sets the opt-out text.
  /// </summary>
  [ObservableProperty]
  private string _optOutText = string.Empty;

  /// <summary>
  ///     Gets or sets a value indicating whether the opt-out checkbox is checked.
  /// </summary>
  [ObservableProperty]
  private bool _isOptOutChecked;

  /// <summary>
  ///     Gets or sets a value indicating whether the animated spinner is visible.
  /// </summary>
  [ObservableProperty]
  private bool _isAnimatedSpinnerVisible;

  /// <summary>
  ///     Gets or sets a value indicating whether buttons stay on a single row (regardless of count).
  /// </summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(AlertWidth))]
  private bool _useInlineButtons;

  /// <summary>
  ///     Gets the dialog width in device-independent pixels, derived from the current layout mode.
  /// </summary>
  public double AlertWidth => this.UseInlineButtons ? 460 : 260;

  /// <summary>
  ///     Gets or sets the action to execute when the dialog is closed with the opt-out checkbox checked.
  /// </summary>
  public Action? OptOutAction { get; set; }

  /// <summary>
  ///     Gets or sets the action to execute when the timeout is reached.
  /// </summary>
  public Action? TimeoutAction { get; set; }

  /// <summary>
  ///     Event raised when the dialog should be closed.
  /// </summary>
  public event EventHandler<object?>? CloseRequested;

  /// <summary>
  ///     Command for button clicks.
  /// </summary>
  [RelayCommand]
  private void ButtonClick(AlertDialogButton? button)
  {
    // A null parameter, e.g. from a binding with no button context, is ignored rather than closing
    // the dialog.
    if (button == null) return;

    // Execute the button's action
    button.ActionOnClick?.Invoke();

    // Close the dialog if needed
    if (button.CloseOnClick)
    {
      // Handle opt-out close action
      if (this.OptOutAction != null && this.IsOptOutVisible && this.IsOptOutChecked)
      {
        // Runs before CloseRequested, so the opt-out action takes effect before any close handler
        // sees the return value. It fires only when the checkbox is both shown and checked, and
        // only for buttons that close the dialog.
        this.OptOutAction.Invoke();
      }

      // Close the dialog
      this.CloseRequested?.Invoke(this, button.ReturnValue);
    }
  }

  /// <summary>
  ///     Configures the opt-out checkbox.
  /// </summary>
  /// <param name="actionOnOptOut">The action to execute when the dialog is closed with the checkbox checked.</param>
  /// <param name="optOutType">The type of opt-out behavior.</param>
  /// <param name="optOutTextOverride">Optional text override.</param>
  public void ConfigureOptOut(AlertOptOutType optOutType, Action actionOnOptOut, string? optOutTextOverride = null)
  {
    // An empty override counts as absent and falls back to the default key for the opt-out type.
    if (!string.IsNullOrEmpty(optOutTextOverride))
    {
      this.OptOutText = optOutTextOverride;
    }
    else
    {
      // These strings look like resource keys rather than display text; the view is expected to
      // resolve them.
      this.OptOutText = optOutType == AlertOptOutType.Session
        ? "AlertDialogOptOutSession"
        : "AlertDialogOptOut";
    }

    this.OptOutAction = actionOnOptOut;
    // Visibility is set last so the text and action are already in place when the checkbox
    // appears.
    this.IsOptOutVisible = true;
  }

  /// <summary>
  ///     Adds a custom button to the dialog.
  /// </summary>
  /// <param name="style">The button style.</param>
  /// <param name="text">The button text.</param>
  /// <param name="actionOnClick">The action to execute when clicked.</param>
  /// <param name="closeOnClick">Whether to close the dialog when clicked.</param>
  /// <param name="returnValue">The return value for the dialog.</param>
  public void AddButton(AlertButtonStyle style, string text, Action? actionOnClick, bool closeOnClick, object? returnValue)
  {
    // Buttons are appended in call order, which sets their display order.
    var button = new AlertDialogButton(text, style, actionOnClick, closeOnClick, returnValue);
    this.Buttons.Add(button);
  }

  /// <summary>
  ///     Adds the default close button.
  /// </summary>
  public void AddDefaultButton()
  {
    // Adds the OK button only when no buttons exist, so calling this after AddButton has no effect
    // and repeated calls never add a second default.
    if (this.Buttons.Count == 0)
    {
      this.AddButton(AlertButtonStyle.Primary, "AlertOk", null, true, null);
    }
  }

  /// <summary>
  ///     Handles dialog timeout.
  /// </summary>
  public void HandleTimeout()
  {
    this.TimeoutAction?.Invoke();
    // Timeout always closes with a null result, the same value a button without a return value
    // gives, so callers cannot tell the two apart by result alone. TimeoutAction runs first and
    // the opt-out action is never invoked here.
    this.CloseRequested?.Invoke(this, null);
  }
}
