namespace UI.ViewModels.WebApp.Models;

/// <summary>
/// Inline SVG markup for sections that have no storage or collection icon. The fill follows the
/// web view's current text color.
/// </summary>
public static class SectionIcons
{
    public const string Hidden = """<svg viewBox="0 0 16 16" xmlns="http://www.w3.org/2000/svg" fill="none" stroke="currentColor" stroke-width="1.4" stroke-linecap="round"><path d="M1.5 8s2.4-4.5 6.5-4.5S14.5 8 14.5 8s-2.4 4.5-6.5 4.5S1.5 8 1.5 8z"/><circle cx="8" cy="8" r="2"/><path d="M2.5 13.5l11-11"/></svg>""";
}
