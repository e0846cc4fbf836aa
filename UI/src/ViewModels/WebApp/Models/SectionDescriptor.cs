namespace UI.ViewModels.WebApp.Models;

/// <summary>
/// A section of the web view before it is mapped to its <see cref="Dtos.SectionDto"/>.
/// </summary>
public record SectionDescriptor
{
    public SectionId Id { get; }
    public string Name { get; }
    public SectionKind Kind { get; }
    public bool IsOnline { get; }
    public string Icon { get; }
    public SectionLayout Layout { get; }

    public SectionDescriptor(SectionId id, string name, SectionKind kind, bool isOnline, string icon, SectionLayout layout)
    {
        Id = id;
        Name = name;
        Kind = kind;
        IsOnline = isOnline;
        Icon = icon;
        Layout = layout;
    }
}
