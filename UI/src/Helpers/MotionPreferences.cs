namespace UI.Helpers;

/// <summary>
/// Looks up the user's Windows animation preference so animated visuals can be skipped for users
/// who opt out. The value is read from the system on every query.
/// </summary>
internal static class MotionPreferences
{
    /// <summary>Returns true when the user has asked Windows to disable animations.</summary>
    public static bool PrefersReducedMotion => !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
}
