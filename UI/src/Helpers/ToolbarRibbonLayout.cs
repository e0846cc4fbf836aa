/*
 * Moves the application content below the ribbon when the ribbon is visible, has width, and
 * reaches into the toolbar's horizontal span. Otherwise the content's top margin goes back to
 * zero.
 */
using Avalonia;
using Avalonia.Controls;

namespace UI.Helpers;

internal static class ToolbarRibbonLayout
{
    internal static void Update(Control applicationContent, Control toolbar, Control ribbon)
    {
        // This point is null when the two controls share no visual tree, which counts as no
        // overlap.
        Point? toolbarOriginInRibbon = toolbar.TranslatePoint(default(Point), ribbon);
        bool ribbonOverlapsToolbar = ribbon.IsEffectivelyVisible
            && ribbon.DesiredSize.Width > 0
            && toolbarOriginInRibbon is Point origin
            && origin.X + toolbar.DesiredSize.Width + 8 > 0;
        // For example, a ribbon bottom of 40.3 gives Ceiling(48.3) = 49 as the top margin.
        double topMargin = ribbonOverlapsToolbar
            ? Math.Ceiling(ribbon.Bounds.Bottom + 8)
            : 0;
        var margin = applicationContent.Margin;
        if (margin.Top != topMargin)
        {
            applicationContent.Margin = new Thickness(margin.Left, topMargin, margin.Right, margin.Bottom);
        }
    }
}
