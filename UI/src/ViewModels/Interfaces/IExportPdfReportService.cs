/*
 * Shows the PDF report export for the given storage and item view models.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UI.ViewModels.Interfaces
{
    public interface IExportPdfReportService
    {
        Task ShowAsync(List<StorageViewModel> storageViewModels, List<ItemViewModel> itemViewModels);
    }
}
