/*
 * Turns identifier arrays from the web page into WebAppItemIdentifiers, using each array's second
 * element.
 */
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.ClipViewer.JsMessageHandlers;

public static class ClipViewerIJsMessageHandlerExtensions
{
    public static IReadOnlyList<WebAppItemIdentifier> ParseItemIdentifiers(this string[][] itemIdentifiers)
    {
        // Arrays shorter than two are dropped. A second element that isn't a GUID makes Guid.Parse
        // throw.
        return
        [
            .. itemIdentifiers
                .Where(arr => arr.Length >= 2)
                .Select(arr => new WebAppItemIdentifier(Guid.Parse(arr[1])))
        ];
    }
}
