/*
 * Draws a rounded rectangle that fills the control, optionally filled and outlined with either a
 * solid or a dashed pen. Seven styled properties control the look, and any change to them triggers
 * a redraw. On each render the shape is inset by half the stroke so the outline stays inside the
 * bounds. The fill is painted first and the outline over it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.DropZone;
public class DashedBorderRenderer : Control
{
    // --- Avalonia StyledProperties ---

    public static readonly StyledProperty<double> CornerRadiusProperty =
        AvaloniaProperty.Register<DashedBorderRenderer, double>(nameof(CornerRadius), 12.0);

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<DashedBorderRenderer, double>(nameof(StrokeThickness), 2.0);

    public static readonly StyledProperty<double> DashLengthProperty =
        AvaloniaProperty.Register<DashedBorderRenderer, double>(nameof(DashLength), 12.0);

    public static readonly StyledProperty<double> GapLengthProperty =
        AvaloniaProperty.Register<DashedBorderRenderer, double>(nameof(GapLength), 12.0);

    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<DashedBorderRenderer, IBrush?>(nameof(Stroke));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<DashedBorderRenderer, IBrush?>(nameof(Fill));

    public static readonly StyledProperty<bool> IsSolidProperty =
        AvaloniaProperty.Register<DashedBorderRenderer, bool>(nameof(IsSolid), false);

    public double CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public double StrokeThickness { get => GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public double DashLength { get => GetValue(DashLengthProperty); set => SetValue(DashLengthProperty, value); }
    public double GapLength { get => GetValue(GapLengthProperty); set => SetValue(GapLengthProperty, value); }
    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public bool IsSolid { get => GetValue(IsSolidProperty); set => SetValue(IsSolidProperty, value); }

    /// <summary>
    /// Registering the properties with AffectsRender invalidates the visual whenever any of them
    /// changes, so Render runs again; without it a new brush or dash length would not show until
    /// something else forced a redraw.
    /// </summary>
    static DashedBorderRenderer()
    {
        AffectsRender<DashedBorderRenderer>(
            CornerRadiusProperty, StrokeThicknessProperty, DashLengthProperty,
            GapLengthProperty, StrokeProperty, FillProperty, IsSolidProperty);
    }

    public override void Render(DrawingContext context)
    {
        Rect bounds = Bounds;

        // The pen is centred on the geometry edge, so insetting by half the thickness keeps the
        // whole stroke inside the bounds: 100x40 bounds with thickness 2 give a rect at (1,1)
        // sized 98x38.
        double halfStroke = StrokeThickness / 2.0;
        var rect = new RectangleGeometry(new Rect(
            halfStroke,
            halfStroke,
            bounds.Width - StrokeThickness,
            bounds.Height - StrokeThickness
        )) { RadiusX = CornerRadius, RadiusY = CornerRadius };

        // The fill is drawn before the stroke so the outline paints over the fill's edge.
        if (Fill != null)
            context.DrawGeometry(Fill, null, rect);

        // A zero or negative thickness skips the outline, which also keeps the divisions below
        // from dividing by zero.
        if (Stroke != null && StrokeThickness > 0)
        {
            Pen pen;
            if (IsSolid)
            {
                pen = new Pen(Stroke, StrokeThickness)
                {
                    LineCap = PenLineCap.Flat,
                    LineJoin = PenLineJoin.Miter
                };
            }
            else
            {
                // DashStyle values are relative to StrokeThickness
                double dashRatio = DashLength / StrokeThickness;
                // With DashLength 12, GapLength 12 and thickness 2, both ratios are 6, giving
                // 12-unit dashes and gaps.
                double gapRatio = GapLength / StrokeThickness;
                // An offset of 0 starts the pattern with a dash at the geometry's start point.
                var dashStyle = new DashStyle([dashRatio, gapRatio], 0);

                // Round caps extend each dash by half the thickness at both ends, so with
                // thickness 2 visible dashes are about 14 units long and gaps about 10.
                pen = new Pen(Stroke, StrokeThickness)
                {
                    DashStyle = dashStyle,
                    LineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Miter
                };
            }

            context.DrawGeometry(null, pen, rect);
        }
    }
}
