/*
 * Turns storage and collection view models into SectionDescriptor values, turns those descriptors
 * into SectionDto records, and turns group view models into GroupDto records for the web app.
 * Callers first build a descriptor with ToSectionDescriptor and then call ToSectionDto, which only
 * unwraps the id and copies the other fields. Storage sections take their online state from the
 * view model and use a grouped layout. Collection sections are always marked online and use a flat
 * layout. The class holds no mutable state, only two constant SVG icon strings.
 */
using UI.ViewModels.WebApp.Dtos;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.WebApp.Mappings;

/// <summary>
/// Extension methods to map internal models to public IPC contracts (DTOs).
/// </summary>
public static class SectionMappingExtensions
{
    /// <summary>
    /// The storage icon is inline SVG markup, not a path or URL, so it travels inside the
    /// descriptor and the DTO as a string; fill="currentColor" makes it take the text color of the
    /// element that renders it.
    /// </summary>
    private const string StorageIconSvg = @"<svg viewBox=""0 0 28 20"" xmlns=""http://www.w3.org/2000/svg"" fill=""currentColor""><path d=""M0 14.7188C0 14.2812 0.0546875 13.8633 0.164062 13.4648C0.273438 13.0664 0.402344 12.6836 0.550781 12.3164L4.51172 2.83594C4.90234 1.89844 5.48047 1.19141 6.24609 0.714844C7.01953 0.238281 7.92969 0 8.97656 0H18.6914C19.7383 0 20.6445 0.238281 21.4102 0.714844C22.1836 1.19141 22.7656 1.89844 23.1562 2.83594L27.1055 12.3164C27.2539 12.6836 27.3828 13.0664 27.4922 13.4648C27.6094 13.8633 27.668 14.2812 27.668 14.7188C27.668 15.7109 27.4297 16.6094 26.9531 17.4141C26.4766 18.2109 25.8203 18.8398 24.9844 19.3008C24.1484 19.7695 23.1875 20.0039 22.1016 20.0039H5.56641C4.48047 20.0039 3.51953 19.7695 2.68359 19.3008C1.84766 18.8398 1.19141 18.2109 0.714844 17.4141C0.238281 16.6094 0 15.7109 0 14.7188ZM1.88672 14.7188C1.88672 15.3672 2.03906 15.9492 2.34375 16.4648C2.64844 16.9727 3.07812 17.375 3.63281 17.6719C4.1875 17.9688 4.83203 18.1172 5.56641 18.1172H22.1016C22.8438 18.1172 23.4883 17.9844 24.0352 17.7188C24.5898 17.4531 25.0195 17.0703 25.3242 16.5703C25.6289 16.0625 25.7812 15.4453 25.7812 14.7188C25.7812 14.0781 25.6289 13.5 25.3242 12.9844C25.0195 12.4688 24.5898 12.0625 24.0352 11.7656C23.4883 11.4688 22.8438 11.3203 22.1016 11.3203H5.56641C4.83203 11.3203 4.1875 11.4688 3.63281 11.7656C3.07812 12.0625 2.64844 12.4688 2.34375 12.9844C2.03906 13.5 1.88672 14.0781 1.88672 14.7188ZM3.78516 9.73828C4.05859 9.63672 4.34375 9.5625 4.64062 9.51562C4.9375 9.46094 5.24609 9.43359 5.56641 9.43359H22.1016C22.4219 9.43359 22.7305 9.46094 23.0273 9.51562C23.3242 9.5625 23.6094 9.63672 23.8828 9.73828L21.3281 3.31641C21.1094 2.76172 20.7656 2.34375 20.2969 2.0625C19.8281 1.78125 19.2617 1.64062 18.5977 1.64062H9.07031C8.40625 1.64062 7.83984 1.78125 7.37109 2.0625C6.90234 2.34375 6.55859 2.76172 6.33984 3.31641L3.78516 9.73828ZM20.6133 14.7188C20.6133 14.3281 20.7578 13.9883 21.0469 13.6992C21.3438 13.4102 21.6914 13.2656 22.0898 13.2656C22.4805 13.2656 22.8203 13.4102 23.1094 13.6992C23.3984 13.9883 23.543 14.3281 23.543 14.7188C23.543 15.1094 23.3984 15.4688 23.1094 15.75C22.8203 16.0312 22.4805 16.1719 22.0898 16.1719C21.6914 16.1719 21.3438 16.0352 21.0469 15.7617C20.7578 15.4805 20.6133 15.1328 20.6133 14.7188Z""/></svg>";

    /// <summary>
    /// The collection icon is also inline SVG with fill="currentColor", so it is styled the same
    /// way as the storage icon.
    /// </summary>
    private const string CollectionIconSvg = @"<svg viewBox=""0 0 13 14"" xmlns=""http://www.w3.org/2000/svg"" fill=""currentColor""><path d=""M1.98633 13.5C1.33789 13.5 0.84375 13.332 0.503906 12.9961C0.167969 12.6641 0 12.1758 0 11.5312V5.50195C0 4.85742 0.167969 4.36914 0.503906 4.03711C0.84375 3.70117 1.33789 3.5332 1.98633 3.5332H10.4766C11.125 3.5332 11.6172 3.70117 11.9531 4.03711C12.293 4.37305 12.4629 4.86133 12.4629 5.50195V11.5312C12.4629 12.1719 12.293 12.6602 11.9531 12.9961C11.6172 13.332 11.125 13.5 10.4766 13.5H1.98633ZM2.0918 12.1992H10.3652C10.6191 12.1992 10.8145 12.1328 10.9512 12C11.0918 11.8672 11.1621 11.666 11.1621 11.3965V5.63672C11.1621 5.36719 11.0918 5.16602 10.9512 5.0332C10.8145 4.90039 10.6191 4.83398 10.3652 4.83398H2.0918C1.83398 4.83398 1.63672 4.90039 1.5 5.0332C1.36719 5.16602 1.30078 5.36719 1.30078 5.63672V11.3965C1.30078 11.666 1.36719 11.8672 1.5 12C1.63672 12.1328 1.83398 12.1992 2.0918 12.1992ZM1.33008 2.57227C1.36914 2.28711 1.46875 2.06445 1.62891 1.9043C1.78906 1.74414 2.03125 1.66406 2.35547 1.66406H10.1133C10.4375 1.66406 10.6777 1.74414 10.834 1.9043C10.9941 2.06445 11.0957 2.28711 11.1387 2.57227H1.33008ZM2.51367 0.832031C2.5332 0.5625 2.62305 0.357422 2.7832 0.216797C2.94336 0.0722656 3.16797 0 3.45703 0H9.00586C9.29492 0 9.51953 0.0722656 9.67969 0.216797C9.83984 0.357422 9.93164 0.5625 9.95508 0.832031H2.51367Z""/></svg>";
    
    /// <summary>
    /// Wraps the storage's Id in a SectionId through SectionId.FromStorage, so the section id
    /// records that it came from a storage.
    /// </summary>
    public static SectionDescriptor ToSectionDescriptor(this UI.ViewModels.StorageViewModel storageViewModel)
    {
        // A null DisplayLabel becomes an empty string, so a storage descriptor never carries a
        // null name; the online flag is read from the view model at the time of the call.
        return new SectionDescriptor(
            id: SectionId.FromStorage(storageViewModel.Id),
            name: storageViewModel.DisplayLabel ?? string.Empty,
            kind: SectionKind.Storage,
            isOnline: storageViewModel.IsOnline,
            icon: StorageIconSvg,
            layout: SectionLayout.Grouped
        );
    }

    /// <summary>
    /// Builds a collection section; unlike the storage overload, Name is passed through unchanged,
    /// so a null name stays null.
    /// </summary>
    public static SectionDescriptor ToSectionDescriptor(this UI.ViewModels.CollectionViewModel collectionItemViewModel)
    {
        // A collection whose Id is null gets the section id built from CollectionId.Default, so
        // every such collection maps to that same id.
        return new SectionDescriptor(
            id: SectionId.FromCollection(collectionItemViewModel.Id ?? Domain.Models.CollectionId.Default),
            name: collectionItemViewModel.Name,
            kind: SectionKind.Collection,
            isOnline: true, // Collections are virtual; always available
            icon: CollectionIconSvg,
            layout: SectionLayout.Flat
        );
    }

    /// <summary>
    /// Flattens a descriptor into the DTO that is sent to the web app; only the id changes form.
    /// </summary>
    public static SectionDto ToSectionDto(this SectionDescriptor sectionDescriptor)
    {
        // The SectionId is unwrapped to its Value; the arguments are positional, so their order
        // must match SectionDto's constructor.
        return new SectionDto(
            sectionDescriptor.Id.Value,
            sectionDescriptor.Name,
            sectionDescriptor.Kind,
            sectionDescriptor.IsOnline,
            sectionDescriptor.Icon,
            sectionDescriptor.Layout
        );
    }
    
    /// <summary>
    /// The section id is taken from the caller's argument, so the same group view model gives a
    /// different GroupDto for each section it is mapped under.
    /// </summary>
    public static GroupDto ToGroupDto(
        this UI.ViewModels.WebAppGroupViewModel webAppGroupViewModel,
        SectionId sectionId)
    {
        // The arguments follow GroupDto(Id, SectionId, Name); the group's Identifier.Value is
        // converted to a string for the DTO id.
        return new GroupDto(
            webAppGroupViewModel.Identifier.Value.ToString(),
            sectionId.Value,
            webAppGroupViewModel.Name);
    }
}
