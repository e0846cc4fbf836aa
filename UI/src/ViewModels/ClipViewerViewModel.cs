/*
 * Exposes the clip viewer's web app and context menu to the view. The web app and native web view
 * properties pass straight through to the injected ClipViewerWebApp, so they always reflect that
 * instance.
 */
#region Imports

using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using UI.ViewModels.Interfaces;

#endregion

namespace UI.ViewModels;

public class ClipViewerViewModel : ViewModelBase
{
    public ClipViewerWebApp ClipViewerWebApp { get; }
    public IWebAppViewModel WebAppViewModel => ClipViewerWebApp.WebAppViewModel;
    public NativeWebViewViewModel NativeWebViewViewModel => ClipViewerWebApp.NativeWebViewViewModel;

    public ClipViewerContextMenuViewModel WebAppContextMenuViewModel { get; }

    public ClipViewerViewModel(ClipViewerWebApp clipViewerWebApp, ClipViewerContextMenuViewModel webAppContextMenuViewModel)
    {
        ClipViewerWebApp = clipViewerWebApp;
        WebAppContextMenuViewModel = webAppContextMenuViewModel;
    }
}
