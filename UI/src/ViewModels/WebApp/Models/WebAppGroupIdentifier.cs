namespace UI.ViewModels.WebApp.Models;

/// <summary>
/// Identifies one group of the web view; built from its key, so the same key gives the same id.
/// </summary>
public record WebAppGroupIdentifier(Guid Value)
{
    public static WebAppGroupIdentifier New(string key) => new(WebAppItemIdentifier.NameBasedGuid(key));

    public override string ToString() => Value.ToString();
}
