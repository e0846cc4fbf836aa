/*
 * Enumerates the seven braille spinner names, from Braille through Snake.
 */
namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Spinner;

public enum BrailleSpinnerName
{
    Braille,
    Dots,
    Helix,
    Scan,
    Orbit,
    Cascade,
    Snake,
}
