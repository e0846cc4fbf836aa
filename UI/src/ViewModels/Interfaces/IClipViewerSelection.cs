/*
 * Updates the selection from web app item identifiers and returns the selected item view models as
 * a read-only collection.
 */
using System.Collections.Generic;
using UI.ViewModels.WebApp.Models;
using System.Threading.Tasks;

namespace UI.ViewModels.Interfaces
{
    public interface IClipViewerSelection
    {
        Task<IReadOnlyCollection<ItemViewModel>> UpdateSelectionAsync(IEnumerable<WebAppItemIdentifier> itemIdentifiers);
    }
}
