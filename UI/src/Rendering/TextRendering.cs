/*
 * Defines an attached HintingMode property that any Visual can carry, and copies each new value
 * into Avalonia's own TextOptions hinting mode on that same visual.
 */
using Avalonia;
using Avalonia.Media;

namespace UI.Rendering;

public sealed class TextRendering : AvaloniaObject
{
    public static readonly AttachedProperty<TextHintingMode> HintingModeProperty =
        AvaloniaProperty.RegisterAttached<TextRendering, Visual, TextHintingMode>(
            "HintingMode",
            TextHintingMode.Unspecified);

    static TextRendering()
    {
        // Runs whenever the value changes on any Visual; a visual left at the Unspecified default
        // never has TextOptions written.
        HintingModeProperty.Changed.AddClassHandler<Visual>((visual, change) =>
        {
            TextOptions.SetTextHintingMode(visual, change.GetNewValue<TextHintingMode>());
        });
    }

    public static TextHintingMode GetHintingMode(Visual visual)
    {
        return visual.GetValue(HintingModeProperty);
    }

    public static void SetHintingMode(Visual visual, TextHintingMode value)
    {
        visual.SetValue(HintingModeProperty, value);
    }
}
