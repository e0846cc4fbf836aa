using Avalonia;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Spinner;

/// <summary>
/// The <see cref="Spinner"/> ring shown while work runs: it spins only while <see cref="IsActive"/>;
/// in <see cref="SpinnerMode.Determinate"/> mode it also carries the known progress (0 to 1).
/// </summary>
public class LoadingSpinner : Spinner
{
    public static readonly StyledProperty<bool> IsActiveProperty =
        AvaloniaProperty.Register<LoadingSpinner, bool>(nameof(IsActive), defaultValue: true);

    public static readonly StyledProperty<SpinnerMode> ModeProperty =
        AvaloniaProperty.Register<LoadingSpinner, SpinnerMode>(nameof(Mode));

    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<LoadingSpinner, double>(nameof(Progress));

    static LoadingSpinner()
    {
        IsActiveProperty.Changed.AddClassHandler<LoadingSpinner>((spinner, _) => spinner.SpinnerIsVisible = spinner.IsActive);
        ProgressProperty.Changed.AddClassHandler<LoadingSpinner>((spinner, _) => spinner.UpdateProgressOpacity());
        ModeProperty.Changed.AddClassHandler<LoadingSpinner>((spinner, _) => spinner.UpdateProgressOpacity());
    }

    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public SpinnerMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    /// <summary>A determinate ring grows from faint to full as the progress nears 1.</summary>
    private void UpdateProgressOpacity() =>
        Opacity = Mode == SpinnerMode.Determinate ? 0.3 + 0.7 * Math.Clamp(Progress, 0, 1) : 1;
}
