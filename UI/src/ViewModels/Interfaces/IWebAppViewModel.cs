/*
 * View model behind the web app: it sends bridge messages with optional payloads; adds, updates,
 * filters and clears items arranged in sections; and exposes a callback for initialization.
 */
using System.Collections.Generic;
using System.Threading;
using UI.ViewModels.WebApp.Dtos;
using System.Threading.Tasks;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.Interfaces
{
    public interface IWebAppViewModel
    {
        /// <summary>
        /// Nullable, so anyone invoking it must check for null first.
        /// </summary>
        System.Func<Task>? OnInitialized { get; set; }

        Task InvokeBridgeMessageAsync(string message, string? payload = null);
        Task AddOrUpdateItemAsync(ItemViewModel itemViewModel, SectionDescriptor section,
            System.Func<ItemViewModel, AdditionalDataDto> additionalDataFactory,
            CancellationToken cancellationToken = default);
        Task UpdateSectionAsync(SectionDescriptor section);
        Task FilterWebAppItemViewModels(IEnumerable<WebAppItemIdentifier> webAppIdentifiers);
        Task ClearAsync();
        Task ClearForLocationNavigationAsync();
        /// <summary>
        /// sectionSelector maps an item to its section id and additionalDataFactory builds its
        /// additional data DTO, so the full list can be laid out across the given sections.
        /// </summary>
        Task UpdateAsync(
            IReadOnlyList<SectionDescriptor> sections,
            List<ItemViewModel> itemViewModels,
            System.Func<ItemViewModel, SectionId> sectionSelector,
            System.Func<ItemViewModel, AdditionalDataDto> additionalDataFactory
        );
    }
}
