namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;

/// <summary>
/// Visual style applied to a button inside an <see cref="AlertDialog"/>.
/// </summary>
public enum AlertButtonStyle
{
    /// <summary>
    /// Brand primary. Use for the safe / forward action in most dialogs
    /// (OK, Continue, Install, …).
    /// </summary>
    Primary,

    /// <summary>
    /// Standard chrome — paper / white surface. Pair this with a <see cref="Primary"/> button for
    /// the dismiss action (Cancel, Not Now, No, Back). There is no dedicated "close/dismiss"
    /// variant in the SF design system: a dismiss action is a secondary-emphasis button, not a
    /// distinct style.
    /// </summary>
    Secondary,

    /// <summary>
    /// Danger red. Use for destructive actions (Uninstall, Reset, Delete, …).
    /// Pair with a <see cref="Tertiary"/> "Cancel" button so the destructive action is never the
    /// auto-focused fallback.
    /// </summary>
    Destructive,

    /// <summary>
    /// Ghost / text-only — no border, transparent background. Use for the rare "exit without
    /// committing" action in multi-button destructive dialogs (e.g. "Uninstall All" vs
    /// "Uninstall FenleNex").
    /// </summary>
    Tertiary,
}
