/*
 * Enumerates six ribbon states: two release channels, two license states, updates, and hidden.
 */
namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon;

public enum RibbonState
{
    ALPHA,
    BETA,
    UNLICENSED,
    TRIAL,
    UPDATES,
    HIDDEN,
}
