/*
 * Two spinner modes: indeterminate, with no known progress, or determinate.
 */
namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Spinner;

public enum SpinnerMode
{
    Indeterminate,
    Determinate,
}
